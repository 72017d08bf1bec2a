// Stands in for the controller's token service: builds the claims and entitlement tokens (JWTs)
// from each request, remembers what it issued, and answers the gateways' checks (unknown,
// expired, revoked).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Collective;

public class Issued
{
    public string Id { get; init; }
    public string Kind { get; init; }
    public string User { get; init; }
    public string Site { get; init; }
    public string Provider { get; init; }
    public DateTimeOffset Expires { get; init; }
    public volatile bool Revoked;
}

public enum TokenCheck { Valid, Unknown, Expired, Revoked }

public class Tokens
{
    private readonly Data _data;
    private readonly Pki _pki;
    private readonly ConcurrentDictionary<string, Issued> _issued = new();
    private readonly ConcurrentDictionary<(string, string), int> _addresses = new();

    public Tokens(Data data, Pki pki)
    {
        _data = data;
        _pki = pki;
    }

    public static string DistinguishedName(string user, string provider) => $"CN={user},OU={provider}";

    private (string Id, DateTimeOffset Expires) Register(string kind, string user, string site, int seconds, string provider = null)
    {
        var issued = new Issued
        {
            Id = Guid.NewGuid().ToString(), Kind = kind, User = user, Site = site, Provider = provider,
            Expires = DateTimeOffset.UtcNow.AddSeconds(seconds)
        };
        _issued[issued.Id] = issued;
        return (issued.Id, issued.Expires);
    }

    /// <summary>The claims token: user, distinguished name, token id, expiry and the claims earned so far.</summary>
    public string ClaimsToken(string user, string provider, IEnumerable<string> claims)
    {
        var (id, expires) = Register("claims", user, null, _data.ClaimsTokenSeconds, provider);
        Console.WriteLine($"[controller] claims token {id} for {user}, expires {expires:u}");
        return _pki.SignJwt(new JsonObject
        {
            ["jti"] = id,
            ["sub"] = user,
            ["distinguishedName"] = DistinguishedName(user, provider),
            ["provider"] = provider,
            ["claims"] = new JsonArray(claims.Distinct().Select(c => (JsonNode)c).ToArray()),
            ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["exp"] = expires.ToUnixTimeSeconds()
        });
    }

    /// <summary>One entitlement token per site: its gateways (the stand-ins), allocated address, routes and expiry.</summary>
    public string EntitlementToken(string user, SiteData site)
    {
        var (id, expires) = Register("entitlement", user, site.Name, _data.EntitlementTokenSeconds);
        int host = _addresses.GetOrAdd((site.Name, user), _ => 10 + _addresses.Count(a => a.Key.Item1 == site.Name));
        var gateways = site.Gateways.Select(_data.Gateway).Where(g => g != null).Select(g => (JsonNode)new JsonObject
        {
            ["name"] = g.Name, ["host"] = g.Host, ["vpnProtocol"] = "Tls", ["weight"] = g.Weight
        }).ToArray();

        return _pki.SignJwt(new JsonObject
        {
            ["jti"] = id,
            ["sub"] = user,
            ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["exp"] = expires.ToUnixTimeSeconds(),
            ["allocatedIpv4"] = site.AddressPrefix + host,
            ["site"] = new JsonObject
            {
                ["id"] = site.Id,
                ["name"] = site.Name,
                ["description"] = site.Description,
                ["apiVersion"] = 1,
                ["gateways"] = new JsonArray(gateways),
                ["connectionBrokers"] = new JsonArray(),
                ["entitlementBasedRouting"] = false,
                ["routes"] = new JsonArray(site.Routes.Select(r => (JsonNode)r).ToArray()),
                ["excludedRoutes"] = new JsonArray()
            },
            ["entitlements"] = new JsonArray(new JsonObject
            {
                ["name"] = site.Name + " access",
                ["policyNames"] = new JsonArray((JsonNode)("Policy for " + user))
            })
        });
    }

    /// <summary>A short-lived token the SAML page hands to the client in place of a SAML response.</summary>
    public string SamlResponse(string user, string provider)
    {
        var (id, expires) = Register("saml", user, null, 300);
        return _pki.SignJwt(new JsonObject { ["jti"] = id, ["sub"] = user, ["provider"] = provider, ["exp"] = expires.ToUnixTimeSeconds() });
    }

    /// <summary>Checks a token of the given kind against what was issued; payload is null unless it is ours.</summary>
    public TokenCheck Check(string jwt, string kind, out JsonObject payload)
    {
        payload = _pki.ReadJwt(jwt);
        string id = payload?["jti"]?.GetValue<string>();
        if (id == null || !_issued.TryGetValue(id, out var issued) || issued.Kind != kind) return TokenCheck.Unknown;
        if (issued.Revoked) return TokenCheck.Revoked;
        return issued.Expires < DateTimeOffset.UtcNow ? TokenCheck.Expired : TokenCheck.Valid;
    }

    public Issued Find(string id) => id != null && _issued.TryGetValue(id, out var issued) ? issued : null;

    /// <summary>Revokes the token and, for a claims token, every entitlement token of its user.</summary>
    public void Revoke(string id, bool withEntitlements = false)
    {
        var issued = Find(id);
        if (issued == null) return;
        issued.Revoked = true;
        if (withEntitlements)
        {
            foreach (var token in _issued.Values.Where(t => t.Kind == "entitlement" && t.User == issued.User)) token.Revoked = true;
        }
        Console.WriteLine($"[controller] revoked {issued.Kind} token {id}{(withEntitlements ? " and its user's entitlement tokens" : "")}");
    }
}
