using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Everything the VPN driver needs to deploy the sites of a session; sent as the deploy request.
/// </summary>
public class SiteConfig
{
    [JsonPropertyName("sites")] public List<Site> Sites { get; set; } = new();

    /// <summary>
    /// The VPN client certificate with its private key (PEM).
    /// </summary>
    [JsonPropertyName("vpnCertificate")] public string VpnCertificate { get; set; }

    /// <summary>
    /// The controller's CA certificate (PEM).
    /// </summary>
    [JsonPropertyName("caCertificate")] public string CaCertificate { get; set; }

    [JsonPropertyName("dnsServers")] public List<string> DnsServers { get; set; }
    [JsonPropertyName("searchDomains")] public List<string> SearchDomains { get; set; }
    [JsonPropertyName("proxyAutoConfigUrl")] public string ProxyAutoConfigUrl { get; set; }
    [JsonPropertyName("proxyAutoConfigUrlPersist")] public bool ProxyAutoConfigUrlPersist { get; set; }
}
