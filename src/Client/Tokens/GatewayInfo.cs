using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

public enum VpnProtocol
{
    Tls,
    Dtls,
    Quic
}

/// <summary>
/// One gateway of a site as the entitlement token lists it; Host is "hostname:port".
/// </summary>
public class GatewayInfo
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("host")] public string Host { get; set; }
    [JsonPropertyName("vpnProtocol")] public VpnProtocol VpnProtocol { get; set; }
    [JsonPropertyName("weight")] public int Weight { get; set; }
}
