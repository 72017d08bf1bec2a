using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The profiles a collective's administrator configures for the client. Force applies them without
/// asking; Silent applies them without telling.
/// </summary>
public class ProfileSettingsContract
{
    [JsonPropertyName("controlledByAdmin")] public bool ControlledByAdmin { get; set; }
    [JsonPropertyName("force")] public bool Force { get; set; }
    [JsonPropertyName("silent")] public bool Silent { get; set; }
    [JsonPropertyName("profiles")] public List<ProfileContract> Profiles { get; set; } = new();

    public override string ToString() =>
        $"ControlledByAdmin: {ControlledByAdmin}, Force: {Force}, Silent: {Silent}, Profiles: {Profiles?.Count ?? 0}";
}

/// <summary>
/// One configured profile (Url is the controller's); profiles with the same Group fail over to
/// each other by Weight.
/// </summary>
public class ProfileContract
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; }
    [JsonPropertyName("identityProviderName")] public string IdentityProviderName { get; set; }
    [JsonPropertyName("caFingerprint")] public string CaFingerprint { get; set; }
    [JsonPropertyName("group")] public string Group { get; set; }
    [JsonPropertyName("weight")] public int Weight { get; set; }
}
