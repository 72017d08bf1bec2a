/*
 * Turns token and certificate updates into a site configuration, and keeps the site statuses and
 * pending gateway disconnects for the VPN driver logic to poll. Each of six token and certificate
 * events rebuilds SiteConfig and raises OnSiteConfigUpdated, with null when a prerequisite is
 * missing; Dispose removes those subscriptions. Status writes set a change flag that
 * GetSitesOnChange reads and clears, and disconnect requests queue until PopDisconnectedSites
 * takes them. One lock covers the statuses, the change flag, suspension and the queue, but events
 * are raised outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Builds the site configuration from the entitlement tokens and the certificates each time one of
/// them changes, and holds the site statuses the VPN driver reports.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    /// <summary>
    /// The single packet authorization is sent ahead of the tunnel's TCP connection.
    /// </summary>
    private const string SpaMode = "tcp";

    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    /// <summary>
    /// Guards _sites, _sitesChanged, _suspended and _disconnectedGateways; the getters of Sites and
    /// Suspended read without it.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<DisconnectedGateway> _disconnectedGateways = new();
    private Sites _sites = new();
    private bool _sitesChanged;
    private bool _suspended;

    public event Action<SiteConfig> OnSiteConfigUpdated;
    public event Action<string> OnVpndDisconnected;

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
        _tokenProvider.OnClaimsTokenExpired += UpdateSiteConfig;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
        _tokenProvider.OnGatewaysUpdated += UpdateSiteConfig;
        _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated += UpdateSiteConfig;
    }

    public SiteConfig SiteConfig { get; private set; }

    /// <summary>
    /// A change counts as a site change, so the sites are synchronized again on resume.
    /// </summary>
    public bool Suspended
    {
        get => _suspended;
        set
        {
            lock (_lock)
            {
                // Example: setting true while false flags a change; setting true again leaves the
                // flag as it was.
                _sitesChanged |= _suspended != value;
                _suspended = value;
            }
        }
    }

    public Sites Sites
    {
        get => _sites;
        set
        {
            List<string> lostSites;
            lock (_lock)
            {
                // Example: connected {a, b} replaced by connected {b} notifies a; sites that are
                // only newly connected raise nothing.
                lostSites = ConnectedSites(_sites).Except(ConnectedSites(value)).ToList();
                _sites = value;
                _sitesChanged = true;
            }
            // Notifications run after the lock is released, so handlers run without holding it.
            lostSites.ForEach(NotifyDisconnected);
        }
    }

    /// <summary>
    /// Suspension, a missing or expired claims token, missing authorization data, or an empty VPN
    /// or CA certificate each block a configuration.
    /// </summary>
    public bool ArePrerequisitesFulfilled() =>
        !Suspended &&
        _tokenProvider.ClaimsToken != null &&
        _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
        _tokenProvider.AuthorizationData != null &&
        !string.IsNullOrEmpty(_certificateProvider.VpnCertificate) &&
        !string.IsNullOrEmpty(_certificateProvider.CaCertificate);

    /// <summary>
    /// Rebuilds the site configuration (null without the prerequisites) and announces it.
    /// </summary>
    public void UpdateSiteConfig()
    {
        // A null configuration is still announced, so listeners also learn when a prerequisite is
        // lost.
        SiteConfig = ArePrerequisitesFulfilled() ? CreateSiteConfig() : null;
        Log.Debug($"Site configuration updated with {SiteConfig?.Sites.Count ?? 0} sites.");
        OnSiteConfigUpdated?.Invoke(SiteConfig);
    }

    /// <summary>
    /// The current statuses; true when they changed since the last call.
    /// </summary>
    public bool GetSitesOnChange(out Sites sites)
    {
        lock (_lock)
        {
            sites = _sites;
            var changed = _sitesChanged;
            // Reading clears the flag, so when several callers poll, only the first sees a change.
            _sitesChanged = false;
            return changed;
        }
    }

    public void SetAllSitesDisconnected()
    {
        // Keeps every known site but gives each a fresh SiteStatus, and goes through the Sites
        // setter so that lost sites are notified and the change flag is set.
        var disconnected = new Sites(_sites.Statuses.Keys.ToDictionary(site => site, _ => new SiteStatus()));
        Sites = disconnected;
    }

    public void DisconnectGateway(string siteId, string gatewayId)
    {
        lock (_lock)
        {
            // Duplicates are kept; the same gateway queued twice is returned twice.
            _disconnectedGateways.Add(new DisconnectedGateway(siteId, gatewayId));
        }
    }

    public List<DisconnectedGateway> PopDisconnectedSites()
    {
        lock (_lock)
        {
            // Copy and clear happen under one lock, so each queued gateway is returned exactly
            // once.
            var disconnectedGateways = _disconnectedGateways.ToList();
            _disconnectedGateways.Clear();
            return disconnectedGateways;
        }
    }

    public void Dispose()
    {
        _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
        _tokenProvider.OnClaimsTokenExpired -= UpdateSiteConfig;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        _tokenProvider.OnGatewaysUpdated -= UpdateSiteConfig;
        _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated -= UpdateSiteConfig;
    }

    private SiteConfig CreateSiteConfig()
    {
        var authorizationData = _tokenProvider.AuthorizationData;
        var authenticationData = _tokenProvider.AuthenticationData;

        // One site per entitlement token, in token order; authorization data was non-null when the
        // prerequisites were checked, while missing authentication data leaves the DNS fields
        // null.
        return new SiteConfig
        {
            Sites = authorizationData.Tokens
                .Select(token => SiteParser.CreateSite(token, CreateSpaConfig(token)))
                .ToList(),
            VpnCertificate = _certificateProvider.VpnCertificate,
            CaCertificate = _certificateProvider.CaCertificate,
            DnsServers = authenticationData?.DnsServers,
            SearchDomains = authenticationData?.DnsSearchDomains,
            ProxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = authorizationData.ProxyAutoConfigPersist
        };
    }

    private SpaConfigWithMode CreateSpaConfig(EntitlementToken token)
    {
        var spaConfig = _certificateProvider.GetSpa(token);
        // A null key means no SPA for this site; otherwise the name and key are kept and the mode
        // is fixed to tcp.
        return spaConfig.Key == null ? null : new SpaConfigWithMode { Name = spaConfig.Name, Key = spaConfig.Key, Mode = SpaMode };
    }

    private static IEnumerable<string> ConnectedSites(Sites sites) =>
        sites.Statuses.Where(status => status.Value.IsConnected).Select(status => status.Key);

    private void NotifyDisconnected(string siteId)
    {
        Log.Info($"Site '{siteId}' is no longer connected.");
        OnVpndDisconnected?.Invoke(siteId);
    }

    private void HandleClaimsTokenUpdated(AuthenticationData authenticationData) => UpdateSiteConfig();

    /// <summary>
    /// The work is synchronous, so the handler returns an already completed task.
    /// </summary>
    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        UpdateSiteConfig();
        return Task.CompletedTask;
    }
}
