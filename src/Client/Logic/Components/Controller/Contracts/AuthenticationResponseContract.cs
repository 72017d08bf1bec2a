/*
 * JSON shape of the controller's sign-in answer. Besides the claims token it carries on-demand
 * claims, device script checksums, DNS settings, a password warning and inactivity timeout
 * settings for the session.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The controller's answer to a sign-in (password, OTP, on-boarding, enter-password, refresh).
/// </summary>
public class AuthenticationResponseContract
{
    [JsonPropertyName("claimsToken")] public string ClaimsToken { get; set; }
    /// <summary>
    /// The three lists here default to empty, so a response that leaves them out deserializes to
    /// empty lists rather than null.
    /// </summary>
    [JsonPropertyName("onDemandClaims")] public List<OnDemandClaimContract> OnDemandClaims { get; set; } = new();
    [JsonPropertyName("deviceScriptChecksums")] public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = new();
    /// <summary>
    /// Signed lists of controller names allowed to hand out device scripts.
    /// </summary>
    [JsonPropertyName("verifiedDnsNamesJwts")] public List<string> VerifiedDnsNamesJwts { get; set; } = new();
    [JsonPropertyName("onBoardingCookie")] public string OnBoardingCookie { get; set; }
    /// <summary>
    /// Unlike the lists above, the DNS lists have no default and stay null when the field is
    /// missing.
    /// </summary>
    [JsonPropertyName("dnsServers")] public List<string> DnsServers { get; set; }
    [JsonPropertyName("dnsSearchDomains")] public List<string> DnsSearchDomains { get; set; }
    [JsonPropertyName("blockLocalDnsRequests")] public bool BlockLocalDnsRequests { get; set; }
    [JsonPropertyName("enforceWindowsNetworkProfileAsDomain")] public bool EnforceWindowsNetworkProfileAsDomain { get; set; }
    [JsonPropertyName("passwordWarning")] public PasswordWarningContract PasswordWarning { get; set; }
    /// <summary>
    /// Zero when the field is missing, as are the boolean flags false.
    /// </summary>
    [JsonPropertyName("inactivityTimeoutMinutes")] public int InactivityTimeoutMinutes { get; set; }
    [JsonPropertyName("networkInactivityTimeoutEnabled")] public bool NetworkInactivityTimeoutEnabled { get; set; }
}
