/*
 * Holds one site's status as read from JSON. Status holds one of the three lowercase constants and
 * stays "disconnected" when the key is absent. IsConnected is left out of JSON and is true only
 * for the exact string "connected", so "connecting" counts as not connected.
 */
using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// One site's tunnel state as the VPN driver reports it.
/// </summary>
public class SiteStatus
{
    public const string Disconnected = "disconnected";
    public const string Connecting = "connecting";
    public const string Connected = "connected";

    [JsonPropertyName("status")] public string Status { get; set; } = Disconnected;
    [JsonPropertyName("gatewayId")] public string GatewayId { get; set; }
    [JsonPropertyName("host")] public string Host { get; set; }
    [JsonPropertyName("ip")] public string Ip { get; set; }
    [JsonPropertyName("natMode")] public string NatMode { get; set; }
    [JsonPropertyName("vpnErrorCode")] public VpnErrorCode VpnErrorCode { get; set; }

    [JsonIgnore] public bool IsConnected => Status == Connected;

    public override string ToString() => $"{Status} ({GatewayId})";
}
