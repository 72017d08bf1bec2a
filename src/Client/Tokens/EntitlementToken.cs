/*
 * Models one site's entitlement token after TokenParser has read it. The raw JWT is kept unchanged
 * beside the data read from its payload: the site description, the token id with its expiry and
 * allocated addresses, and the entitlements. SiteInfo and ConnectionBrokerInfo are filled by
 * System.Text.Json from the payload's "site" object. TokenInfo is built by hand from the payload's
 * top-level fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The entitlement token of one site: the raw JWT as it goes to the gateway, and the site, token
/// and entitlement data read from its payload.
/// </summary>
public class EntitlementToken
{
    public EntitlementToken(string raw, SiteInfo siteInfo, TokenInfo tokenInfo, SiteEntitlements siteEntitlements)
    {
        Raw = raw;
        SiteInfo = siteInfo;
        TokenInfo = tokenInfo;
        SiteEntitlements = siteEntitlements;
    }

    /// <summary>
    /// Kept exactly as received, so it can be passed on unchanged.
    /// </summary>
    public string Raw { get; }

    public SiteInfo SiteInfo { get; }

    public TokenInfo TokenInfo { get; }

    public SiteEntitlements SiteEntitlements { get; }
}

/// <summary>
/// Property names follow the JSON keys given in the attributes. Gateways and ConnectionBrokers
/// start as empty lists, so they stay empty rather than null when the key is absent. Routes and
/// ExcludedRoutes have no default and are null when absent. An explicit JSON null still sets any of
/// these lists to null.
/// </summary>
public class SiteInfo
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("description")] public string Description { get; set; }
    [JsonPropertyName("apiVersion")] public int ApiVersion { get; set; }
    [JsonPropertyName("gateways")] public List<GatewayInfo> Gateways { get; set; } = new();
    [JsonPropertyName("connectionBrokers")] public List<ConnectionBrokerInfo> ConnectionBrokers { get; set; } = new();
    [JsonPropertyName("entitlementBasedRouting")] public bool EntitlementBasedRouting { get; set; }
    [JsonPropertyName("routes")] public List<string> Routes { get; set; }
    [JsonPropertyName("excludedRoutes")] public List<string> ExcludedRoutes { get; set; }
    [JsonPropertyName("spaKey")] public string SpaKey { get; set; }
    [JsonPropertyName("spaKeyName")] public string SpaKeyName { get; set; }
}

public class ConnectionBrokerInfo
{
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("host")] public string Host { get; set; }
}

/// <summary>
/// A default TokenInfo has a null TokenId and DateTime.MinValue as its expiry, so it compares as
/// already expired against DateTime.Now. TokenParser gives DateTime.MaxValue to a token whose
/// payload has no "exp".
/// </summary>
public readonly struct TokenInfo
{
    public TokenInfo(string tokenId, DateTime expirationTime, string allocatedIpv4, string allocatedIpv6)
    {
        TokenId = tokenId;
        ExpirationTime = expirationTime;
        AllocatedIpv4 = allocatedIpv4;
        AllocatedIpv6 = allocatedIpv6;
    }

    public string TokenId { get; }

    /// <summary>
    /// Local time, so it compares with DateTime.Now.
    /// </summary>
    public DateTime ExpirationTime { get; }

    public string AllocatedIpv4 { get; }

    public string AllocatedIpv6 { get; }
}
