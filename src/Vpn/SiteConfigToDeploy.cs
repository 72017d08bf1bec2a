using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Vpn;

/// <summary>
/// Maps between the client's site configuration and what a VPN device deploys, and back from the
/// device's site states to the client's site statuses.
/// </summary>
public static class SiteConfigToDeploy
{
    /// <summary>
    /// The status of the site with this id as the client reads it: "connected" once the gateway is
    /// ready, "connecting" while its tunnel is open, else "disconnected"; empty values become null.
    /// </summary>
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost,
        string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string natMode)
    {
        var siteStatus = new SiteStatus
        {
            Status = status switch
            {
                VpnSiteStatus.Up => SiteStatus.Connected,
                VpnSiteStatus.Connected => SiteStatus.Connecting,
                _ => SiteStatus.Disconnected
            },
            GatewayId = NullIfEmpty(gatewayId),
            Host = NullIfEmpty(gatewayHost),
            Ip = NullIfEmpty(gatewayIp),
            NatMode = NullIfEmpty(natMode),
            VpnErrorCode = vpnErrorCode
        };
        return new Dictionary<string, SiteStatus> { [site] = siteStatus };
    }

    /// <summary>
    /// The deployment a VPN device takes for this configuration; each gateway address is
    /// "host:port" (port 443 when none is given).
    /// </summary>
    public static VpnDeployment ToDeployment(SiteConfig siteConfig) => new()
    {
        Sites = siteConfig.Sites.Select(site => new VpnSite
        {
            Name = site.Name,
            Ip4 = site.AllocatedIpv4,
            Ip6 = site.AllocatedIpv6,
            Routes = site.Routes ?? new(),
            ExcludedRoutes = site.ExcludedRoutes ?? new(),
            Gateways = (site.Gateways ?? new()).Select(ToVpnGateway).ToList(),
            SpaConfigWithMode = site.SpaConfigWithMode,
            EntitlementBasedRouting = site.EntitlementBasedRouting,
            ConnectionBrokers = site.ConnectionBrokers?.Count > 0 ? string.Join(",", site.ConnectionBrokers.Select(broker => broker.Address)) : null
        }).ToList(),
        DnsServers = siteConfig.DnsServers,
        SearchDomains = siteConfig.SearchDomains,
        ProxyAutoConfigUrl = siteConfig.ProxyAutoConfigUrl,
        ProxyAutoConfigUrlPersist = siteConfig.ProxyAutoConfigUrlPersist
    };

    private static VpnGateway ToVpnGateway(Gateway gateway)
    {
        // "host:port", "[v6]:port", or a bare host or IPv6 address.
        var address = gateway.Address ?? "";
        var colon = address.LastIndexOf(':');
        var hasPort = colon > 0 && (address.StartsWith('[') ? address[colon - 1] == ']' : address.IndexOf(':') == colon);
        return new VpnGateway
        {
            Id = gateway.Id,
            Hostname = (hasPort ? address[..colon] : address).Trim('[', ']'),
            Port = hasPort ? int.Parse(address[(colon + 1)..]) : 443,
            Protocol = gateway.Protocol ?? "tls",
            Weight = gateway.Weight
        };
    }

    private static string NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;
}
