using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.ClientApps;

public static class ClientAppParser
{
    /// <summary>
    /// The apps of an app-update; an app's urls come from appData and appDatas together.
    /// </summary>
    public static List<ClientApp> ParseSiteApps(string siteName, AppsContract appsContract)
    {
        return (appsContract.Apps ?? new Dictionary<string, AppContract>())
            .Select(app => new ClientApp
            {
                SiteName = siteName,
                Id = app.Key,
                Name = app.Value.DisplayName ?? app.Key,
                Status = app.Value.Status,
                Urls = new[] { app.Value.AppData }
                    .Concat(app.Value.AppDatas ?? new List<AppDataContract>())
                    .Where(data => !string.IsNullOrEmpty(data?.Url))
                    .Select(data => data.Url)
                    .ToList()
            }).ToList();
    }

    /// <summary>
    /// One app per entitlement of each site, before any gateway reported their state.
    /// </summary>
    public static List<ClientApp> ParseEntitlements(IEnumerable<SiteEntitlements> siteEntitlements)
    {
        return siteEntitlements
            .Where(site => site != null)
            .SelectMany(site => site.Entitlements.Select(entitlement => new ClientApp
            {
                SiteName = site.SiteName,
                Id = entitlement.Id,
                Name = entitlement.Name
            })).ToList();
    }
}
