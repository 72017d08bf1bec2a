/*
 * Builds the session's app list by merging apps parsed from entitlement tokens with the apps
 * gateways report through SitesLogic. The token provider's update event refreshes the entitlement
 * apps. ProcessAsync recomputes the merge and, only when it changed, rewrites each affected site's
 * shortcuts in the shared shortcut store. Dispose unsubscribes and clears the shortcuts of every
 * site still listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Keeps the session's list of apps: one per entitlement, replaced per site by what its gateway
/// reports once it has.
/// </summary>
public class ClientAppLogic : IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly SitesLogic _sitesLogic;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    /// <summary>
    /// Kept apart from ClientApps, so a site's entitlement apps return on the next merge once its
    /// gateway no longer reports any.
    /// </summary>
    private List<ClientApp> _entitlementApps = new();

    public List<ClientApp> ClientApps { get; private set; } = new();

    public ClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic)
    {
        _tokenProvider = tokenProvider;
        _sitesLogic = sitesLogic;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
    }

    public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements)
    {
        // A null list is parsed as an empty one.
        _entitlementApps = ClientAppParser.ParseEntitlements(siteEntitlements ?? new List<SiteEntitlements>());
    }

    public Task ProcessAsync()
    {
        var reported = _sitesLogic.ClientAppSources.SelectMany(source => source.ClientApps).ToList();
        var reportedSites = reported.Select(app => app.SiteName).ToHashSet();
        // Example: entitlement apps exist for sites A and B and gateways report apps only for B;
        // the result keeps A's entitlement apps and takes B's reported apps instead of its
        // entitlement ones, entitlement apps first, then reported ones.
        var apps = _entitlementApps.Where(app => !reportedSites.Contains(app.SiteName)).Concat(reported).ToList();

        // Lists are compared by each app's string form in order, so a reordering also counts as a
        // change.
        if (!apps.Select(app => app.ToString()).SequenceEqual(ClientApps.Select(app => app.ToString())))
        {
            Log.Debug($"Client apps updated: {string.Join(", ", apps)}");
            // Each site's shortcuts are replaced, those of a site without apps now as well.
            foreach (var site in apps.Concat(ClientApps).Select(app => app.SiteName).Distinct())
            {
                // Sites from both the old and the new list are visited, so a site that lost all
                // its apps gets an empty shortcut set; each shortcut takes the app's first URL, or
                // the default when it has none.
                _userActionLifeCycleLogic.AppShortcutStore.SetShortcuts(site, apps.Where(app => app.SiteName == site).Select(app =>
                    new AppShortcut { Id = app.Id, Name = app.Name, Uri = app.Urls.FirstOrDefault(), Source = app.SiteName }));
            }
            // Stored only after the shortcuts are written, so the next comparison is against the
            // new list.
            ClientApps = apps;
        }

        return Task.CompletedTask;
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        // Only the entitlement apps change here; the merged list follows on the next ProcessAsync.
        ParseEntitlementToken(authorizationData.SiteEntitlements);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        // The session's shortcuts end with it.
        foreach (var site in ClientApps.Select(app => app.SiteName).Distinct())
        {
            _userActionLifeCycleLogic.AppShortcutStore.SetShortcuts(site, Enumerable.Empty<AppShortcut>());
        }
    }
}
