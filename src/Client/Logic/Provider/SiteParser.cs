/*
 * Builds a Site from an entitlement token's site and token info plus a given SPA config. Each
 * gateway and connection broker entry is converted into the client's own types.
 */
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

public static class SiteParser
{
    public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
    {
        string name = entitlementToken.SiteInfo.Name;
        // Null route lists become empty collections. Gateways and ConnectionBrokers have no such
        // fallback and must be non-null.
        var routes = entitlementToken.SiteInfo.Routes ?? [];
        var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? [];
        string assignedAddressIpv4 = entitlementToken.TokenInfo.AllocatedIpv4;
        string assignedAddressIpv6 = entitlementToken.TokenInfo.AllocatedIpv6;

        var gateways = entitlementToken.SiteInfo.Gateways
            .Select(gatewayInfo => new Gateway(
                gatewayInfo.Name,
                gatewayInfo.Host,
                gatewayInfo.VpnProtocol.ToString().ToLower(),
                gatewayInfo.Weight
            )).ToList();

        var connectionBrokers = entitlementToken.SiteInfo.ConnectionBrokers
            .Select(broker => new ConnectionBroker(broker.Name, broker.Host)).ToList();

        return new Site(
            name,
            assignedAddressIpv4,
            assignedAddressIpv6,
            gateways,
            connectionBrokers,
            entitlementToken.SiteInfo.EntitlementBasedRouting,
            routes,
            excludedRoutes,
            spaConfigWithMode
        );
    }
}
