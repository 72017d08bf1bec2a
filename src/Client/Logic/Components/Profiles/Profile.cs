using System;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A controller the user signs in to with one identity provider. A profile the user added has no
/// configuring collective; one that a collective's profile configuration added names that
/// collective's CA fingerprint and may belong to a profile group.
/// </summary>
public class Profile
{
    [JsonConstructor]
    public Profile()
    {
    }

    public Profile(string name, ControllerUrl controllerUrl, string caFingerprint, IdentityProvider identityProvider)
    {
        Name = name;
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProvider = identityProvider;
    }

    public Profile(ProfileConfiguration configuration, IdentityProvider identityProvider, string configuringCollective)
        : this(configuration.Name, configuration.ControllerUrl, configuration.CaFingerprint, identityProvider)
    {
        ConfiguringCollective = configuringCollective;
        Grouping = configuration.Grouping;
    }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("controllerUrl")]
    public ControllerUrl ControllerUrl { get; set; }

    /// <summary>
    /// The fingerprint of the controller's CA certificate.
    /// </summary>
    [JsonPropertyName("caFingerprint")]
    public string CaFingerprint { get; set; }

    [JsonPropertyName("identityProvider")]
    public IdentityProvider IdentityProvider { get; set; }

    /// <summary>
    /// The CA fingerprint of the collective whose profile configuration manages this profile;
    /// null for a profile the user added.
    /// </summary>
    [JsonPropertyName("configuringCollective")]
    public string ConfiguringCollective { get; set; }

    [JsonPropertyName("grouping")]
    public ProfileGrouping Grouping { get; set; }

    /// <summary>
    /// The profile's id, made of the controller's host (and port) and the identity provider name; a
    /// controller has one profile per identity provider.
    /// </summary>
    [JsonIgnore]
    public string ExtractedId => $"{ControllerUrl?.Url.Authority}-{IdentityProvider?.Name}".ToLowerInvariant();

    public bool IsInSameGroupAs(Profile other) =>
        other != null && (ExtractedId == other.ExtractedId ||
                          Grouping != null && other.Grouping != null &&
                          ConfiguringCollective == other.ConfiguringCollective &&
                          string.Equals(Grouping.Name, other.Grouping.Name, StringComparison.OrdinalIgnoreCase));

    public string ToLogString() =>
        $"profile '{Name}' ({ExtractedId}{(Grouping == null ? "" : $", group '{Grouping.Name}' weight {Grouping.Weight}")})";
}
