/*
 * JSON shape of the controller's authorization answer. Along with the per-site tokens it carries
 * settings for profile, ringfence rules, proxy auto-config, the trusted network check, messages,
 * help and client updates.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The controller's answer to an authorization: one entitlement token (JWT) per site, an optional
/// newer claims token and the client settings of the policy.
/// </summary>
public class AuthorizationResponseContract
{
    /// <summary>
    /// The only member with a default: an omitted field gives an empty list, while the other
    /// objects and lists stay null.
    /// </summary>
    [JsonPropertyName("entitlementTokens")] public List<string> EntitlementTokens { get; set; } = new();
    [JsonPropertyName("claimsToken")] public string ClaimsToken { get; set; }
    [JsonPropertyName("clientSettings")] public ControllerDefinedClientSettings ClientSettings { get; set; }
    [JsonPropertyName("profileSettings")] public ProfileSettingsContract ProfileSettings { get; set; }
    [JsonPropertyName("ringfenceRules")] public List<RingfenceRuleContract> RingfenceRules { get; set; }
    [JsonPropertyName("proxyAutoConfigUrl")] public string ProxyAutoConfigUrl { get; set; }
    [JsonPropertyName("proxyAutoConfigPersist")] public bool ProxyAutoConfigPersist { get; set; }
    [JsonPropertyName("trustedNetworkCheckDnsSuffix")] public string TrustedNetworkCheckDnsSuffix { get; set; }
    [JsonPropertyName("messageOfTheDay")] public string MessageOfTheDay { get; set; }
    [JsonPropertyName("helpUrl")] public string HelpUrl { get; set; }
    [JsonPropertyName("clientUpdateUrl")] public string ClientUpdateUrl { get; set; }
    /// <summary>
    /// False when the field is missing, so an update is forced only when the controller sends true.
    /// </summary>
    [JsonPropertyName("forceClientUpdate")] public bool ForceClientUpdate { get; set; }
}
