/*
 * A site as the VPN side exchanges it in JSON. Each JSON name is pinned to the property's own
 * PascalCase name, so a camelCase naming policy cannot rename it. The lists start empty when a key
 * is absent. ConnectionBrokers is a single string here, unlike the broker list in SiteInfo.
 */
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Vpn;

/// <summary>
/// A site of a deployment; Name is the site id the client knows it by.
/// </summary>
public class VpnSite
{
    [JsonPropertyName("Name")]
    public string Name { get; set; }

    [JsonPropertyName("Ip4")]
    public string Ip4 { get; set; }

    [JsonPropertyName("Ip6")]
    public string Ip6 { get; set; }

    [JsonPropertyName("Routes")]
    public List<string> Routes { get; set; } = new();

    [JsonPropertyName("ExcludedRoutes")]
    public List<string> ExcludedRoutes { get; set; } = new();

    [JsonPropertyName("Gateways")]
    public List<VpnGateway> Gateways { get; set; } = new();

    [JsonPropertyName("SpaConfigWithMode")]
    public SpaConfigWithMode SpaConfigWithMode { get; set; }

    [JsonPropertyName("EntitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }

    [JsonPropertyName("ConnectionBrokers")]
    public string ConnectionBrokers { get; set; }
}
