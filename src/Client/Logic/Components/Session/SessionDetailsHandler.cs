using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// Keeps the session details up to date from the tokens and the sites, and tells when the
    /// sites that can't be reached change.
    /// </summary>
    public class SessionDetailsHandler
    {
        private List<SiteEntitlements> _entitlements = new();
        private List<string> _unreachableSites = new();
        private string _sitesJson;

        public event Action OnSessionDetailsUpdated;

        /// <summary>
        /// Raised with the sites that are up (which can serve as fallback) and the sites that are
        /// down, when the latter change.
        /// </summary>
        public event Action<List<string>, List<string>> OnSitesUnreachableUpdated;

        /// <summary>
        /// Raised when what a web client shows of the sign-in changes.
        /// </summary>
        public event Action OnWebStatusUpdated;

        public SessionDetails SessionDetails { get; private set; } = new();

        /// <summary>
        /// The entitlements of each site of the last authorization.
        /// </summary>
        public List<SiteEntitlements> GetEntitlementsContracts() => this._entitlements;

        public void OnNewClaimsToken(AuthenticationData authenticationData)
        {
            var info = authenticationData?.ClaimsToken?.Info;
            this.SessionDetails.Username = info?.Username;
            this.SessionDetails.Expires = info?.ExpirationTime;
            this.SessionDetails.ClaimsTokenExpired = false;
            this.NotifyUpdated(webStatusChanged: true);
        }

        public void OnClaimsTokenExpired()
        {
            this.SessionDetails.ClaimsTokenExpired = true;
            this.NotifyUpdated(webStatusChanged: true);
        }

        public Task OnNewEntitlementTokensAsync(AuthorizationData authorizationData)
        {
            this._entitlements = authorizationData?.SiteEntitlements ?? new List<SiteEntitlements>();
            this.NotifyUpdated();
            return Task.CompletedTask;
        }

        public void OnPortalBannerShown()
        {
            this.SessionDetails.PortalBannerShown = true;
            this.NotifyUpdated();
        }

        public void Suspend(bool byPolicy)
        {
            this.SessionDetails.Suspended = true;
            this.SessionDetails.SuspendedByPolicy = byPolicy;
            this.NotifyUpdated(webStatusChanged: true);
        }

        public void Resume()
        {
            this.SessionDetails.Suspended = false;
            this.SessionDetails.SuspendedByPolicy = false;
            this.NotifyUpdated(webStatusChanged: true);
        }

        /// <summary>
        /// The session logic reports its sites on each tick; only a change is passed on.
        /// </summary>
        public void UpdateSites(List<SiteDetails> sites)
        {
            var sitesJson = Serializer.ToJson(sites);
            if (sitesJson == this._sitesJson)
            {
                return;
            }
            this._sitesJson = sitesJson;
            this.SessionDetails.Sites = sites;

            var unreachableSites = (sites ?? new List<SiteDetails>()).Where(site => !IsUp(site)).Select(site => site.Name).ToList();
            if (!unreachableSites.SequenceEqual(this._unreachableSites))
            {
                this._unreachableSites = unreachableSites;
                var fallbackSites = sites!.Where(IsUp).Select(site => site.Name).ToList();
                this.OnSitesUnreachableUpdated?.Invoke(fallbackSites, unreachableSites);
            }

            this.NotifyUpdated();
        }

        /// <summary>
        /// Forgets the signed-in session, at logout; the portal banner stays shown.
        /// </summary>
        public void CleanUp()
        {
            this._entitlements = new List<SiteEntitlements>();
            this._unreachableSites = new List<string>();
            this._sitesJson = null;
            this.SessionDetails = new SessionDetails { PortalBannerShown = this.SessionDetails.PortalBannerShown };
            this.NotifyUpdated(webStatusChanged: true);
        }

        private static bool IsUp(SiteDetails site) => site.Status == SiteStatus.Connected;

        private void NotifyUpdated(bool webStatusChanged = false)
        {
            this.OnSessionDetailsUpdated?.Invoke();
            if (webStatusChanged)
            {
                this.OnWebStatusUpdated?.Invoke();
            }
        }
    }
}
