using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

/// <summary>
/// A control channel message to or from a site's gateway, relayed by the VPN driver.
/// </summary>
public class VpnDriverControlChannelMessageContract
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("siteId")] public string? SiteId { get; set; }
    [JsonPropertyName("message")] public JsonDocument? Message { get; set; }
}
