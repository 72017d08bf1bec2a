using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Names the collective that sends a profile configuration: its CA fingerprint and the host of
/// its controller.
/// </summary>
public class ConfiguringCollectiveIdentifier
{
    public ConfiguringCollectiveIdentifier(string caFingerprint, string host)
    {
        CaFingerprint = caFingerprint;
        Host = host;
    }

    [JsonPropertyName("caFingerprint")]
    public string CaFingerprint { get; }

    [JsonPropertyName("host")]
    public string Host { get; }
}
