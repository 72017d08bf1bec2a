using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An application ringfence rule the controller sends with the entitlements.
/// </summary>
public class RingfenceRuleContract
{
    [JsonPropertyName("name")] public string Name { get; set; }
}
