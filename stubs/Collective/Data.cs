// Stands in for the controller's configuration: the users, identity providers, sites, gateways and
// settings that collective.json beside the program holds.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Collective;

public class Data
{
    public int ClaimsTokenSeconds { get; set; } = 3600;
    public int EntitlementTokenSeconds { get; set; } = 3600;
    public bool NextCa { get; set; }
    public bool OtpPostNotAllowed { get; set; }
    public int InactivityTimeoutMinutes { get; set; }
    public bool NetworkInactivityTimeoutEnabled { get; set; }
    public string ClientUpdateUrl { get; set; }
    public bool ForceClientUpdate { get; set; }
    public string TrustedNetworkCheckDnsSuffix { get; set; }
    public string MessageOfTheDay { get; set; }
    public string HelpUrl { get; set; }
    public JsonNode ClientSettings { get; set; }
    public JsonNode ProfileSettings { get; set; }
    public List<string> DnsServers { get; set; } = new();
    public List<string> DnsSearchDomains { get; set; } = new();
    /// <summary>The device claims the client collects after sign-in: each a name and a command ("hostname", "os", ...).</summary>
    public JsonArray OnDemandClaims { get; set; } = new();
    public List<IdentityProviderData> IdentityProviders { get; set; } = new();
    public List<OtpProviderData> OtpProviders { get; set; } = new();
    public List<UserData> Users { get; set; } = new();
    public List<SiteData> Sites { get; set; } = new();
    public List<GatewayData> Gateways { get; set; } = new();

    public static Data Load(string path) =>
        JsonSerializer.Deserialize<Data>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

    public UserData User(string name) => Users.Find(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
    public SiteData Site(string name) => Sites.Find(s => s.Name == name);
    public GatewayData Gateway(string name) => Gateways.Find(g => g.Name == name);
}

public class IdentityProviderData
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    /// <summary>Credentials, Saml or Certificate.</summary>
    public string Type { get; set; }
}

public class OtpProviderData
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    /// <summary>The seed kind the client maps: Secret, RadiusChallenge, Push or Fido2.</summary>
    public string Kind { get; set; }
}

public class UserData
{
    public string Name { get; set; }
    public string Password { get; set; }
    public List<string> Sites { get; set; } = new();
    /// <summary>A seed kind when the user must on-board with an OTP before the first sign-in.</summary>
    public string OnBoardingOtp { get; set; }
    /// <summary>A TOTP secret (base32) that is already set up; without one a Secret seed makes it.</summary>
    public string TotpSecret { get; set; }
    public string RadiusCode { get; set; } = "123456";
    public JsonNode PasswordWarning { get; set; }
}

public class SiteData
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public List<string> Gateways { get; set; } = new();
    public List<string> Routes { get; set; } = new();
    public string AddressPrefix { get; set; }
}

public class GatewayData
{
    public string Name { get; set; }
    public int Port { get; set; }
    public int Weight { get; set; } = 100;
    public string Host => "127.0.0.1:" + Port;
}
