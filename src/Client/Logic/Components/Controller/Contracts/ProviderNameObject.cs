using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An identity provider as the controller describes it. Type is "Credentials", "Saml" or
/// "Certificate"; RedirectUrl is where a SAML sign-in starts in the browser.
/// </summary>
public class ProviderNameObject
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; }
    [JsonPropertyName("redirectUrl")] public string RedirectUrl { get; set; }
}
