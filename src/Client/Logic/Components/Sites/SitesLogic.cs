/*
 * Keeps one entry per site the driver reports and, for each connected site, one gateway logic for
 * the gateway that site uses. SynchronizeSitesAsync is the tick. When the statuses changed, it
 * applies them under the lock. Then, outside the lock, it processes every gateway logic, drops
 * tunnels whose control channel never logs in, derives Status and checks whether the all-sites
 * event is due. The other public methods read or change the same entries under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Follows the site statuses the VPN driver reports: runs a gateway logic for the gateway each
/// connected site is tunnelled to, and raises OnAllSitesUnavailableAsync once every site has been
/// down for a while.
/// </summary>
public class SitesLogic : IAsyncDisposable
{
    /// <summary>
    /// Seconds every site must have been down before the sites count as unavailable.
    /// </summary>
    private const double AllSitesUnavailableSeconds = 60;

    /// <summary>
    /// Seconds a gateway may stay without a logged-in control channel before its tunnel is
    /// dropped, so the driver connects again.
    /// </summary>
    private const double GatewayLoginSeconds = 120;

    private readonly IGatewayLogicFactory _gatewayLogicFactory;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by site name. An entry outlives its gateway logic, which is closed and reopened as the
    /// site disconnects or changes gateway.
    /// </summary>
    private readonly Dictionary<string, SiteEntry> _siteEntries = new();
    /// <summary>
    /// Kept together with _unreachableSites so that a gateway logic opened after the last
    /// NotifySitesUnreachableUpdated still receives the list. Neither is ever null.
    /// </summary>
    private List<string> _fallbackSites = new();
    private List<string> _unreachableSites = new();
    /// <summary>
    /// Set once the event has been raised, so it fires once per outage. It is cleared when any site
    /// reports connected, or by ResetAllSitesDownTimeStamp.
    /// </summary>
    private bool _allSitesUnavailableRaised;

    public event Func<Task<bool>> OnAllSitesUnavailableAsync;

    public LogicStatus Status { get; private set; } = LogicStatus.Working;

    public SitesLogic(IGatewayLogicFactory gatewayLogicFactory, ISiteStatusProvider siteStatusProvider)
    {
        _gatewayLogicFactory = gatewayLogicFactory;
        _siteStatusProvider = siteStatusProvider;
    }

    /// <summary>
    /// The app sources of the current sites, each fed by its site's control channel.
    /// </summary>
    public List<ClientAppSource> ClientAppSources
    {
        get
        {
            lock (_lock)
            {
                // A new list on each call, but the sources are the entries' own objects, one per
                // site, kept across gateway changes.
                return _siteEntries.Values.Select(entry => entry.ClientAppSource).ToList();
            }
        }
    }

    /// <summary>
    /// Applies the statuses when they changed, then processes every gateway logic.
    /// </summary>
    public async Task SynchronizeSitesAsync(Types.Sites sites, bool hasChanged, Time currentTime)
    {
        List<SiteEntry> entries;
        lock (_lock)
        {
            if (hasChanged)
            {
                ApplyStatuses(sites, currentTime);
            }
            // A snapshot, so gateway logics are processed and the event is raised without holding
            // the lock.
            entries = _siteEntries.Values.ToList();
        }

        // Sites without a gateway logic are skipped: they are not connected, or the factory gave
        // no control channel for the gateway.
        foreach (var entry in entries.Where(entry => entry.GatewayLogic != null))
        {
            entry.GatewayLogic.Process(currentTime);
            CheckGatewayLogin(entry, currentTime);
        }

        // Working wins while any gateway logic needs an update or any site is connecting.
        // Otherwise NotWorking needs at least one site with every site down, else Idle. Example:
        // one connected site whose logic needs nothing plus one disconnected site gives Idle; both
        // disconnected gives NotWorking; no sites gives Idle.
        Status = entries.Any(entry => entry.GatewayLogic?.NeedsUpdate == true || entry.Status == SiteStatus.Connecting) ? LogicStatus.Working :
            entries.Count > 0 && entries.All(entry => entry.DownSince != null) ? LogicStatus.NotWorking :
            LogicStatus.Idle;

        await CheckAllSitesUnavailableAsync(entries, currentTime).ConfigureAwait(false);
    }

    public List<SiteDetails> GetSites()
    {
        lock (_lock)
        {
            return _siteEntries.Values.Select(entry => new SiteDetails(entry.Name, entry.Status)).ToList();
        }
    }

    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        lock (_lock)
        {
            var connected = _siteEntries.Values.Count(entry => entry.Status == SiteStatus.Connected);
            // Zero connected is tested first, so an empty site list reports None rather than All.
            return connected == 0 ? SessionLogic.ConnectedSitesStatus.None :
                connected == _siteEntries.Count ? SessionLogic.ConnectedSitesStatus.All :
                SessionLogic.ConnectedSitesStatus.Partially;
        }
    }

    /// <summary>
    /// The gateways of the fallback sites are told which sites the client cannot reach.
    /// </summary>
    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        lock (_lock)
        {
            // Null lists are stored as empty ones, which keeps the Contains and Count calls in
            // OpenGatewayLogic valid.
            _fallbackSites = fallbackSites ?? new List<string>();
            _unreachableSites = unreachableSites ?? new List<string>();
            // Only gateway logics of fallback sites are told. A fallback site that has no logic
            // now gets the list when its logic opens.
            foreach (var entry in _siteEntries.Values.Where(entry => entry.GatewayLogic != null && _fallbackSites.Contains(entry.Name)))
            {
                entry.GatewayLogic.NotifySitesUnreachableUpdated(_unreachableSites);
            }
        }
    }

    /// <summary>
    /// Sites that are down count as down from now on, so the unavailability wait starts over.
    /// </summary>
    public void ResetAllSitesDownTimeStamp()
    {
        // Uses the clock at the time of the call rather than a tick's time.
        var now = Time.GetTimeInSecondsSinceStart();
        lock (_lock)
        {
            foreach (var entry in _siteEntries.Values.Where(entry => entry.DownSince != null))
            {
                entry.DownSince = now;
            }
            _allSitesUnavailableRaised = false;
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_lock)
        {
            foreach (var entry in _siteEntries.Values)
            {
                CloseGatewayLogic(entry);
            }
            _siteEntries.Clear();
        }
        return ValueTask.CompletedTask;
    }

    private void ApplyStatuses(Types.Sites sites, Time currentTime)
    {
        // ToList collects the names first, since removing from the dictionary while Except still
        // reads its keys would throw.
        foreach (var removed in _siteEntries.Keys.Except(sites.Statuses.Keys).ToList())
        {
            CloseGatewayLogic(_siteEntries[removed]);
            _siteEntries.Remove(removed);
        }

        foreach (var (name, siteStatus) in sites.Statuses)
        {
            if (!_siteEntries.TryGetValue(name, out var entry))
            {
                entry = new SiteEntry(name);
                _siteEntries[name] = entry;
            }

            entry.Status = siteStatus.Status;
            if (!siteStatus.IsConnected)
            {
                // ??= keeps the first down time, so repeated disconnected or connecting reports do
                // not restart the 60-second wait.
                entry.DownSince ??= currentTime;
                CloseGatewayLogic(entry);
                continue;
            }

            entry.DownSince = null;
            // Any connected site ends the outage, so the all-sites event can fire again for a
            // later one.
            _allSitesUnavailableRaised = false;
            // A site moved to another gateway gets a new gateway logic; the same gateway keeps its
            // running one.
            if (entry.GatewayLogic != null && entry.GatewayId != siteStatus.GatewayId)
            {
                CloseGatewayLogic(entry);
            }
            // Also reached on a later change that still reports the site connected after the
            // factory returned null, so opening is tried again.
            if (entry.GatewayLogic == null)
            {
                OpenGatewayLogic(entry, siteStatus.GatewayId, currentTime);
            }
        }
    }

    private void OpenGatewayLogic(SiteEntry entry, string gatewayId, Time currentTime)
    {
        var debugName = $"Site '{entry.Name}' gateway '{gatewayId}'";
        // The same ClientAppSource object is handed to every gateway logic the site ever gets.
        var gatewayLogic = _gatewayLogicFactory.CreateGatewayLogic(entry.Name, gatewayId, debugName, entry.ClientAppSource);
        if (gatewayLogic == null)
        {
            Log.Warn($"{debugName} is not in the entitlement tokens. No control channel.");
            return;
        }

        entry.GatewayLogic = gatewayLogic;
        entry.GatewayId = gatewayId;
        // The login timer starts at opening, so CheckGatewayLogin drops the tunnel if the channel
        // is still not logged in 120 seconds later.
        entry.NotLoggedInSince = currentTime;
        // Replays the current list, since NotifySitesUnreachableUpdated only reached the logics
        // that were open when it ran.
        if (_fallbackSites.Contains(entry.Name) && _unreachableSites.Count > 0)
        {
            gatewayLogic.NotifySitesUnreachableUpdated(_unreachableSites);
        }
    }

    /// <summary>
    /// Does nothing harmful on an entry with no gateway logic, so callers need no check. The id and
    /// login timer are reset together with the logic.
    /// </summary>
    private static void CloseGatewayLogic(SiteEntry entry)
    {
        entry.GatewayLogic?.Dispose();
        entry.GatewayLogic = null;
        entry.GatewayId = null;
        entry.NotLoggedInSince = null;
    }

    private void CheckGatewayLogin(SiteEntry entry, Time currentTime)
    {
        if (entry.GatewayLogic.IsConnected)
        {
            entry.NotLoggedInSince = null;
            return;
        }

        entry.NotLoggedInSince ??= currentTime;
        // Example: opened at 0 s and never logged in, nothing happens up to 119 s; at 120 s the
        // tunnel is dropped.
        if ((currentTime - entry.NotLoggedInSince.Value).Seconds < GatewayLoginSeconds) return;

        Log.Warn($"Site '{entry.Name}': no control channel to gateway '{entry.GatewayId}' for {GatewayLoginSeconds} seconds. Dropping its tunnel.");
        _siteStatusProvider.DisconnectGateway(entry.Name, entry.GatewayId);
        // Restarting the timer spaces the drops 120 seconds apart while the channel stays down,
        // the next at 240 s, rather than on every tick.
        entry.NotLoggedInSince = currentTime;
    }

    private async Task CheckAllSitesUnavailableAsync(List<SiteEntry> entries, Time currentTime)
    {
        lock (_lock)
        {
            // Example: site A down since 100 s and site B since 130 s. At 185 s B has only 55 s,
            // so nothing happens; at 190 s both reach 60 s and the event fires. The flag is set
            // under the lock, so it is raised once.
            if (_allSitesUnavailableRaised || entries.Count == 0 ||
                !entries.All(entry => entry.DownSince != null && (currentTime - entry.DownSince.Value).Seconds >= AllSitesUnavailableSeconds))
            {
                return;
            }
            _allSitesUnavailableRaised = true;
        }

        Log.Warn("No site has been reachable for a while.");
        // Invoked after leaving the lock, since a lock cannot be held across an await.
        await AsyncEvent.InvokeAsync(OnAllSitesUnavailableAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// Status reads disconnected until the first report. DownSince is null while the site is
    /// connected. NotLoggedInSince is set only while a gateway logic is open and not logged in.
    /// </summary>
    private class SiteEntry(string name)
    {
        public string Name { get; } = name;
        public ClientAppSource ClientAppSource { get; } = new();
        public string Status { get; set; } = SiteStatus.Disconnected;
        public IGatewayLogic GatewayLogic { get; set; }
        public string GatewayId { get; set; }
        public Time? DownSince { get; set; }
        public Time? NotLoggedInSince { get; set; }
    }
}
