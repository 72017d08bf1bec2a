using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The current gateways of the site, replacing those of its entitlement token.
/// </summary>
public class GatewayConfigRelayContract
{
    [JsonPropertyName("gateways")] public List<GatewayUpdateContract> Gateways { get; set; } = new();
}

public class GatewayUpdateContract
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("hostname")] public string Hostname { get; set; }
    [JsonPropertyName("weight")] public int Weight { get; set; }
}
