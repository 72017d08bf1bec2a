using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What an authorization at the controller gave: one entitlement token per site and the
/// settings the controller pushes to the client.
/// </summary>
public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; init; } = new();

    /// <summary>
    /// The entitlements of each token's site, in the order of Tokens.
    /// </summary>
    public List<SiteEntitlements> SiteEntitlements { get; init; } = new();

    /// <summary>
    /// A newer claims token when the controller sent one, else null.
    /// </summary>
    public ClaimsToken ClaimsToken { get; init; }

    public ControllerDefinedClientSettings ClientSettings { get; init; }

    public ProfileSettingsContract ProfileSettings { get; init; }

    public List<RingfenceRuleContract> RingfenceRules { get; init; }

    public string ProxyAutoConfigUrl { get; init; }

    public bool ProxyAutoConfigPersist { get; init; }

    public string TrustedNetworkCheckDnsSuffix { get; init; }

    public string MessageOfTheDay { get; init; }

    public string HelpUrl { get; init; }

    public string ClientUpdateUrl { get; init; }

    public bool ForceClientUpdate { get; init; }
}
