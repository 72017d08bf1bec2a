/*
 * Carries what a successful sign-in returned: the claims token plus the DNS, on-demand claim,
 * device script, password warning and inactivity settings that came with it. The constructor turns
 * null lists into empty ones, so readers can iterate without null checks. Only ClaimsToken can be
 * replaced later; every other value is fixed for the life of the object.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What a successful sign-in at the controller gave: the claims token and the session settings
/// that came with it.
/// </summary>
public class AuthenticationData
{
    /// <summary>
    /// The lists are stored by reference, not copied, so later changes the caller makes to them
    /// show through here. Null lists become empty. ClaimsToken, onBoardingCookie and
    /// passwordWarning are kept as given, even when null.
    /// </summary>
    public AuthenticationData(ClaimsToken claimsToken,
        List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        string onBoardingCookie,
        List<string> dnsServers,
        List<string> dnsSearchDomains,
        bool blockLocalDnsRequests,
        bool enforceWindowsNetworkProfileAsDomain,
        PasswordWarningContract passwordWarning,
        int inactivityTimeoutMinutes,
        bool networkInactivityTimeoutEnabled)
    {
        ClaimsToken = claimsToken;
        OnDemandClaims = onDemandClaims ?? new();
        DeviceScriptChecksums = deviceScriptChecksums ?? new();
        OnBoardingCookie = onBoardingCookie;
        DnsServers = dnsServers ?? new();
        DnsSearchDomains = dnsSearchDomains ?? new();
        BlockLocalDnsRequests = blockLocalDnsRequests;
        EnforceWindowsNetworkProfileAsDomain = enforceWindowsNetworkProfileAsDomain;
        PasswordWarning = passwordWarning;
        InactivityTimeoutMinutes = inactivityTimeoutMinutes;
        NetworkInactivityTimeoutEnabled = networkInactivityTimeoutEnabled;
    }

    /// <summary>
    /// Replaced when a newer claims token arrives for the same sign-in (refresh, OTP, password).
    /// </summary>
    public ClaimsToken ClaimsToken { get; set; }

    /// <summary>
    /// The property has no setter, but the list itself can still be changed in place by anyone
    /// holding it.
    /// </summary>
    public List<OnDemandClaimContract> OnDemandClaims { get; }

    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; }

    public string OnBoardingCookie { get; }

    public List<string> DnsServers { get; }

    public List<string> DnsSearchDomains { get; }

    public bool BlockLocalDnsRequests { get; }

    public bool EnforceWindowsNetworkProfileAsDomain { get; }

    public PasswordWarningContract PasswordWarning { get; }

    public int InactivityTimeoutMinutes { get; }

    public bool NetworkInactivityTimeoutEnabled { get; }
}
