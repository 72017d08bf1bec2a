/*
 * Runs one profile's session as a state machine that starts in IdleState and then moves between
 * LoggingInState, LoggedInState and DisconnectingState. ProcessAsync first applies any state
 * queued by Logout and then hands the tick to the current state object; the internal
 * ProcessLoggingInAsync, ProcessSubLogicAsync and ProcessDisconnectingAsync hold the per-state
 * work. PrepareStateAsync builds the sub logics for a state and DiscardStateAsync tears them down;
 * this class never calls either itself, so they are hooks for the state objects' transitions.
 * _loginData survives every transition and carries the controller URL, the identity provider,
 * queued consumables and the keep-signed-in policy from one login to the next. Instances must come
 * from CreateAsync, and event subscriptions made in the constructor are released in DisposeAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Shared.Base.Types;
using Shared.Base.Utility;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Exceptions;
using Shared.Extensions;
using Shared.Utility.Json;

using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.Session
{
    public class SessionLogic : IStateLogic, ISessionLogic
    {
        /// <summary>
        /// Type returned by GetConnectedSites, which passes through whatever the sites logic
        /// reports.
        /// </summary>
        public enum ConnectedSitesStatus
        {
            None,
            Partially,
            All
        }

        /// <summary>
        /// Read from the current state object, so the value follows each replacement of
        /// _internalState; Resume writes it directly on that object.
        /// </summary>
        public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;

        private ControllerDefinedClientSettings _clientSettings;

        private string _helpUrl;

        public IActionCenter ActionCenter { get; }

        public SessionDetailsHandler SessionDetailsHandler { get; }

        /// <summary>
        /// False whenever no site status provider exists, which is the case outside the span
        /// between LoggedInState preparation and DisconnectingState discard.
        /// </summary>
        public bool IsSuspended => this._siteStatusProvider?.Suspended ?? false;

        public Profile Profile { get; }

        /// <summary>
        /// Set to the current UTC time when IsControllerReachable finds the controller down while
        /// DNS still answers, and when a collective failover is accepted.
        /// </summary>
        public DateTimeOffset UnavailableAt { get; set; }

        /// <summary>
        /// Stores a retry identifier for callers; no method of this class reads or writes it.
        /// </summary>
        public Guid? RetryGuid { get; set; }

        /// <summary>
        /// Each assignment pushes the whole state to the UI through SendCurrentState, even if the
        /// value did not change; the only writer is HandleEntitlementTokenUpdatedAsync.
        /// </summary>
        public ControllerDefinedClientSettings ClientSettings
        {
            get => this._clientSettings;
            private set
            {
                Log.Debug("New client settings from controller.");
                this._clientSettings = value;
                this._statusProvider.SendCurrentState();
            }
        }

        /// <summary>
        /// Like ClientSettings, each assignment triggers SendCurrentState, so one entitlement
        /// update causes two state pushes.
        /// </summary>
        public string HelpUrl
        {
            get => this._helpUrl;
            private set
            {
                this._helpUrl = value;
                this._statusProvider.SendCurrentState();
            }
        }

        /// <summary>
        /// Built fresh on every read from the lowercase SHA-256 thumbprint of the CA certificate
        /// and the controller host, so profile settings passed to the status provider are tagged
        /// with the controller that sent them.
        /// </summary>
        private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier =>
            new(this._certificateProvider.CaCertificate.GetSha256ThumbprintLower(), this._loginData.ControllerUrl.Url.Host);

        private readonly StatusProvider _statusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly DeviceClaimsHandler _deviceClaimsHandler;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly ConnectedLogicFactory _connectedLogicFactory;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;
        private readonly ClientType _clientType;

        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly ControllerApi _controllerApi;
        /// <summary>
        /// Guards _lastNetworkActivity, which is written by the VPN driver's idle callback and by
        /// PrepareStateAsync and read by EvaluateIdleTimeoutAsync.
        /// </summary>
        private readonly object _networkActivityLock = new();
        /// <summary>
        /// Starts at construction time, so a new instance reports close to zero seconds of network
        /// idleness.
        /// </summary>
        private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;

        /// <summary>
        /// Lives for the whole instance and is handed to the login, site status, user action and
        /// controller logics, so data put here survives state changes.
        /// </summary>
        private readonly LoginData _loginData;
        /// <summary>
        /// The sub logics below are null until PrepareStateAsync creates them for LoggedInState and
        /// are reset to null by DiscardStateAsync.
        /// </summary>
        private VpnDriverLogic _vpnDriverLogic;
        private ControllerLogic _controllerLogic;
        private LoginLogic _loginLogic;
        private UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private SitesLogic _sitesLogic;
        private SiteStatusProvider _siteStatusProvider;

        private IDeviceNetworkLogic _deviceNetworkLogic;
        private ClientAppLogic _clientAppLogic;
        /// <summary>
        /// Handed to the next login logic ProcessAsync call and cleared right after it, so the
        /// message is passed on once.
        /// </summary>
        private ErrorMessage _logoutErrorMessage;

        /// <summary>
        /// Set by the public Logout and read both in ProcessDisconnectingAsync and by the following
        /// login logic.
        /// </summary>
        private bool _removeCredentialsOnLogout;
        /// <summary>
        /// Set first in DisposeAsync so that a later entitlement update skips triggering an
        /// auto-update.
        /// </summary>
        private bool _disposing;

        /// <summary>
        /// Working when the VPN driver works; otherwise NotWorking only when the sites logic is
        /// NotWorking, else Working. Example: driver NotWorking and sites Working gives Working.
        /// Both sub logics are read without null checks, so they must exist when this is read.
        /// </summary>
        public LogicStatus Status =>
            this._vpnDriverLogic.Status == LogicStatus.Working ? LogicStatus.Working :
            this._sitesLogic.Status == LogicStatus.NotWorking ? LogicStatus.NotWorking :
                LogicStatus.Working;

        /// <summary>
        /// The null-forgiving start value is replaced by IdleState in the constructor before any
        /// other code can read it.
        /// </summary>
        private SessionLogicState _internalState = null!;
        /// <summary>
        /// Holds a state requested by the public Logout until the next ProcessAsync applies it;
        /// null means nothing is pending.
        /// </summary>
        private SessionLogicState _queuedState;

        /// <summary>
        /// Creates a <see cref="SessionLogic"/>.
        /// </summary>
        /// <param name="actionCenter"></param>
        /// <param name="profile"></param>
        /// <returns>
        /// A task that resolves to the created instance of <see cref="SessionLogic"/>.
        /// </returns>
        public static async Task<SessionLogic> CreateAsync(
            ActionCenter actionCenter, Profile profile, ITokenProvider tokenProvider,
            DeviceClaimsHandler deviceClaimsHandler, LoginLogicFactory loginLogicFactory,
            ConnectedLogicFactory connectedLogicFactory, AppConfiguration appConfig,
            IVersionUpdateLogic versionUpdateLogic, StatusProvider statusProvider,
            SessionDetailsHandler sessionDetailsHandler, ICertificateProvider certificateProvider,
            ClientType clientType, ControllerApi controllerApi, ControllerLoginApi controllerLoginApi)
        {
            var instance = new SessionLogic(
                actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory,
                connectedLogicFactory, appConfig, versionUpdateLogic, statusProvider, sessionDetailsHandler,
                certificateProvider, clientType, controllerApi, controllerLoginApi);

            // get the SessionLogic instance in the internal state to indicate the instance has been
            // correctly initialized and ready for use
            await instance.UpdateInternalStateAsync(new LoggingInState(instance));
            // The instance is returned even when IdleState refuses the move, because
            // UpdateInternalStateAsync then keeps the old state without reporting failure.
            return instance;
        }

        /// <summary>
        /// Constructor. Registers relevant event handlers.
        /// </summary>
        /// <seealso cref="CreateAsync"/>
        /// <param name="actionCenter"></param>
        /// <param name="profile"></param>
        private SessionLogic(
            ActionCenter actionCenter, Profile profile, ITokenProvider tokenProvider,
            DeviceClaimsHandler deviceClaimsHandler, LoginLogicFactory loginLogicFactory,
            ConnectedLogicFactory connectedLogicFactory, AppConfiguration appConfig,
            IVersionUpdateLogic versionUpdateLogic, StatusProvider statusProvider,
            SessionDetailsHandler sessionDetailsHandler, ICertificateProvider certificateProvider,
            ClientType clientType, ControllerApi controllerApi, ControllerLoginApi controllerLoginApi)
        {
            this.ActionCenter = actionCenter;
            // Set before anything else so ConnectionStatus and ProcessAsync have a state object
            // from the start.
            this._internalState = new IdleState(this);
            this.Profile = profile;
            this._tokenProvider = tokenProvider;
            this._deviceClaimsHandler = deviceClaimsHandler;
            this._loginLogicFactory = loginLogicFactory;
            this._connectedLogicFactory = connectedLogicFactory;
            this._versionUpdateLogic = versionUpdateLogic;
            this._statusProvider = statusProvider;
            this._certificateProvider = certificateProvider;

            this._settingsManager = appConfig.SettingsManager;
            this._secureStorage = appConfig.SecureStorage;
            this._platformTools = appConfig.PlatformTools;

            this.SessionDetailsHandler = sessionDetailsHandler;
            this._clientType = clientType;
            this._controllerApi = controllerApi;
            this._controllerLoginApi = controllerLoginApi;

            // Controller URL and identity provider are taken from the profile once here; later
            // login attempts in this instance use these values.
            this._loginData = new LoginData
            {
                ControllerUrl = profile.ControllerUrl,
                IdentityProvider = profile.IdentityProvider
            };

            // register event handlers
            this.ActionCenter.OnAppShortcutLaunchedAsync += this.HandleAppShortcutLaunchedAsync;
            // Every subscription made here has a matching removal in DisposeAsync; a new handler
            // needs both lines, or this instance stays referenced by the publisher.
            this.ActionCenter.OnMessageOfTheDayConfirmed += this._settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
            this._tokenProvider.OnClaimsTokenUpdated += this.SessionDetailsHandler.OnNewClaimsToken;
            this._tokenProvider.OnClaimsTokenExpired += this.SessionDetailsHandler.OnClaimsTokenExpired;
            this._tokenProvider.OnEntitlementTokensUpdated += this.SessionDetailsHandler.OnNewEntitlementTokensAsync;
            // Both the session details handler and this class subscribe to the same token event,
            // so one entitlement update reaches each of them.
            this._tokenProvider.OnEntitlementTokensUpdated += this.HandleEntitlementTokenUpdatedAsync;
            this.SessionDetailsHandler.OnSessionDetailsUpdated += this.HandleSessionDetailsUpdated;
            this.SessionDetailsHandler.OnSitesUnreachableUpdated += this.HandleSiteUnreachableUpdated;
            this._controllerApi.OnForceProfileSettingsAsync += this.HandleForceProfileSettingsAsync;
            this._controllerLoginApi.OnCollectiveFailoverTriggeredAsync += this.HandleOnCollectiveFailoverTriggeredAsync;
            this._versionUpdateLogic.UpdateStateChangedAsync += this.HandleUpdateStateChangedAsync;
            this._deviceClaimsHandler.DeviceClaimsNeedUpdate += this.HandleDeviceClaimsNeedUpdate;
        }

        public async ValueTask DisposeAsync()
        {
            Log.Debug("Begin dispose");
            // Raised before any awaiting so HandleEntitlementTokenUpdatedAsync sees it and does
            // not start a version update during teardown.
            this._disposing = true;

            // handler cleanup
            this.ActionCenter.OnAppShortcutLaunchedAsync -= this.HandleAppShortcutLaunchedAsync;
            this.ActionCenter.OnMessageOfTheDayConfirmed -= this._settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
            this._tokenProvider.OnClaimsTokenUpdated -= this.SessionDetailsHandler.OnNewClaimsToken;
            this._tokenProvider.OnClaimsTokenExpired -= this.SessionDetailsHandler.OnClaimsTokenExpired;
            this._tokenProvider.OnEntitlementTokensUpdated -= this.SessionDetailsHandler.OnNewEntitlementTokensAsync;
            this._tokenProvider.OnEntitlementTokensUpdated -= this.HandleEntitlementTokenUpdatedAsync;
            this.SessionDetailsHandler.OnSessionDetailsUpdated -= this.HandleSessionDetailsUpdated;
            this.SessionDetailsHandler.OnSitesUnreachableUpdated -= this.HandleSiteUnreachableUpdated;
            this._versionUpdateLogic.UpdateStateChangedAsync -= this.HandleUpdateStateChangedAsync;
            this._deviceClaimsHandler.DeviceClaimsNeedUpdate -= this.HandleDeviceClaimsNeedUpdate;
            this._controllerApi.OnForceProfileSettingsAsync -= this.HandleForceProfileSettingsAsync;
            this._controllerLoginApi.OnCollectiveFailoverTriggeredAsync -= this.HandleOnCollectiveFailoverTriggeredAsync;
            // Dropped so no stale logout message is passed to a login logic after disposal.
            this._logoutErrorMessage = null;

            // dispose of all logic components
            if (this._controllerLogic != null)
            {
                await this._controllerLogic.DisposeAsync().ConfigureAwait(false);
            }

            if (this._userActionLifeCycleLogic != null)
            {
                await this._userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
            }

            if (this._loginLogic != null)
            {
                await this._loginLogic.DisposeAsync().ConfigureAwait(false);
            }

            if (this._sitesLogic != null)
            {
                await this._sitesLogic.DisposeAsync().ConfigureAwait(false);
            }

            this._clientAppLogic?.Dispose();
            this._deviceNetworkLogic?.Dispose();
            this._siteStatusProvider?.Dispose();
            this._vpnDriverLogic?.Dispose();
            // The controller login API is passed in by the caller but disposed here, so it must
            // not be shared with another session.
            this._controllerLoginApi.Dispose();
            Log.Debug("Dispose finished");
        }

        public async Task SuspendAsync(bool byPolicy = false)
        {
            // Suspending a disconnected session does nothing, including leaving the session
            // details handler untouched.
            if (this.ConnectionStatus.IsDisconnected())
            {
                return;
            }
            if (this._siteStatusProvider != null)
            {
                this._siteStatusProvider.Suspended = true;
            }
            // byPolicy is passed through unchanged; HandleNetworkSuspendAsync is the caller that
            // sets it to true.
            this.SessionDetailsHandler.Suspend(byPolicy);
            var currentTime = Time.GetTimeInSecondsSinceStart();
            // An empty site set together with hasChanged true tells the sites logic that no site
            // is present, and the VPN driver and client apps are then processed at the same
            // timestamp. _sitesLogic and _clientAppLogic are used without null checks, so this
            // needs the LoggedInState sub logics.
            await _sitesLogic.SynchronizeSitesAsync(new Sites.Types.Sites(), true, currentTime).ConfigureAwait(false);
            ProcessVpnDriver(currentTime);
            await this._clientAppLogic.ProcessAsync();
        }

        public void ResetAllSitesDownTimeStamp()
        {
            this._sitesLogic?.ResetAllSitesDownTimeStamp();
        }

        public void Resume()
        {
            // set connecting status (not connected until gateway has setup tunnel, see SiteStatusProvider)
            this._internalState.ConnectionStatus = ConnectionStatus.Connecting;
            // _controllerLogic is used without a null check, so Resume needs the logged-in sub
            // logics to exist.
            this._controllerLogic.ResetDeviceClaimUpdateTimer();
            this.SessionDetailsHandler.Resume();
            // Without a site status provider only the status and session details are resumed.
            if (this._siteStatusProvider == null)
            {
                return;
            }
            this._siteStatusProvider.Suspended = false;
            this._siteStatusProvider.UpdateSiteConfig();
        }

        public void PortalBannerShown()
        {
            this.SessionDetailsHandler.OnPortalBannerShown();
        }

        public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
        {
            // The callback is wrapped in a consumable and either queued in the login data or
            // delivered at once, depending on whether the user action logic exists.
            await this.AddConsumableAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
        }

        public async Task AbortPendingUserActionsAsync(Type type)
        {
            // Outside the logged-in state there is no user action logic, so nothing is removed.
            if (_userActionLifeCycleLogic != null)
            {
                await _userActionLifeCycleLogic.RemoveRequestsAsync(type).ConfigureAwait(false);
            }
        }

        public ConnectedSitesStatus GetConnectedSites()
        {
            // Throws when called while no sites logic exists.
            return this._sitesLogic.GetConnectedSites();
        }

        public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
        {
            // Evaluate timeouts only when we appear to be (connected || suspended)
            //                            && have an active session with a controller.
            if (this._internalState.ConnectionStatus.IsDisconnected() && !this.IsSuspended ||
                this._tokenProvider.AuthenticationData is not { InactivityTimeoutMinutes: > 0 })
            {
                return;
            }

            // Minutes become seconds, e.g. 15 minutes gives 900 seconds; the same limit is used
            // for user and network idleness.
            var inactivityTimeout = this._tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;

            // User idleness is checked first; with a 900-second limit, 901 idle seconds signs out,
            // while 900 does not.
            if (userSecondsIdle > inactivityTimeout)
            {
                Log.Info($"Signing out profile {this.Profile.Name} after user being inactive for {userSecondsIdle} seconds.");
                await this.IdleTimeoutLogoutAsync(currentTime);
                return;
            }

            // Network idleness only counts when the authentication data enables it.
            if (!this._tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
            {
                return;
            }

            double networkSecondsIdle;
            lock (_networkActivityLock)
            {
                // Example: the driver reported 300 seconds idle 700 seconds ago, so the stored
                // time is 1000 seconds back and a 900-second limit signs out.
                networkSecondsIdle = 
                    (DateTimeOffset.UtcNow - this._lastNetworkActivity).TotalSeconds;
            }

            if (networkSecondsIdle > inactivityTimeout)
            {
                Log.Info($"Signing out profile {this.Profile.Name} after network traffic (to collective) being inactive " +
                    $"for {networkSecondsIdle:F0} seconds.");
                await this.IdleTimeoutLogoutAsync(currentTime);
            }
        }

        /// <summary>
        /// Only records the request and queues DisconnectingState; the actual work runs when the
        /// next ProcessAsync applies the queued state. A second call before then overwrites the
        /// flag and message, so the last call wins.
        /// </summary>
        public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
        {
            Log.Debug($"Logout request with '{removeCredentials}'");
            this._removeCredentialsOnLogout = removeCredentials;
            this._logoutErrorMessage = errorMessage;
            this._queuedState = new DisconnectingState(this);
        }

        /// <summary>
        /// Returns true when the controller answered, false when it did not or when cancellation
        /// was requested, and null when DNS itself is unresponsive, which is treated as a local
        /// network problem.
        /// </summary>
        public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
        {
            try
            {
                // The blocking controller calls run on the thread pool; the token only stops a
                // task that has not started, and cancellation during the work is detected
                // afterwards.
                await Task.Run(() =>
                {
                    if (!this._controllerLoginApi.IsControllerInitialized())
                    {
                        // An uninitialized controller is probed by initializing it; an initialized
                        // one by fetching the identity provider by name.
                        this._controllerLoginApi.InitializeController(this._loginData.ControllerUrl, null,
                            this._loginData.IdentityProvider.Name, null,
                            out _, out _, out _);
                    }
                    else
                    {
                        this._controllerApi.FetchIdentityProviderByName(this._loginData.IdentityProvider.Name);
                    }
                }, cancellationToken);
            }
            catch (Exception)
            {
                if (!await this._controllerLoginApi.IsDnsResponsive())
                {
                    Log.Info("Looks like a local network problem, will not try other profiles yet.");
                    return null;
                }

                // Only with working DNS is the controller blamed: the profile is marked
                // unavailable now and the controller API state is cleaned up.
                this.UnavailableAt = DateTimeOffset.UtcNow;
                this._controllerApi.CleanUp();
                return false;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            return true;
        }

        private async Task HandleForceProfileSettingsAsync(ProfileSettingsContract profileSettings)
        {
            // Profile settings forced by the controller are always applied directly, tagged with
            // the configuring collective.
            await this._statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(
                profileSettings, this.ConfiguringCollectiveIdentifier, applyProfilesDirectly: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true only when it started a new profile selection, which needs the session to be
        /// a fallback and the setup logic to allow a reconnect on token renewal; the group's
        /// unavailable marks are reset first so every profile is eligible again.
        /// </summary>
        private bool HandleRefreshSelectedProfile()
        {
            if (this._statusProvider.IsSessionFallback() &&
                this._statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal())
            {
                this._statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
                this._statusProvider.SetupLogic.RefreshSelectedProfile();
                return true;
            }
            return false;
        }

        private void UpdateAvailableSites()
        {
            // Each site gets the description and entitlement count from the entitlement token with
            // its name; without a token the description is null and the count 0. A null site list
            // is passed on unchanged.
            var sites = this._sitesLogic.GetSites();
            sites?.ForEach(site =>
            {
                var entitlementToken = this._tokenProvider.GetEntitlementToken(site.Name);
                site.Description = entitlementToken?.SiteInfo.Description;
                site.EntitlementCount = entitlementToken?.SiteEntitlements.Entitlements.Count ?? 0;
            });
            this.SessionDetailsHandler.UpdateSites(sites);
        }

        /// <summary>
        /// Parameterless overload, subscribed to the controller logic's OnLogout and called during
        /// disconnect; unlike the public Logout it queues nothing and clears the tokens at once.
        /// </summary>
        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");
            this._tokenProvider.CleanUp();
            this._platformTools.Pause = false;
            Log.Info("Logout done.");
        }

        /// <summary>
        /// Removes the client certificate for the controller URL, the stored credentials of the
        /// settings manager's current profile and the OIDC refresh token of the identity provider;
        /// only called when credential removal was requested.
        /// </summary>
        private void ClearLoginSettings()
        {
            Log.Info("Removing VPN certificate.");
            this._certificateProvider.RemoveClientCertificate(this._loginData.ControllerUrl);

            Log.Info("Removing credentials.");
            this._secureStorage.RemoveCredentials(this._settingsManager.Profile);

            Log.Info("Removing OIDC refresh token.");
            this._secureStorage.RemoveOidcRefreshToken(this._loginData.IdentityProvider.Name);
        }

        /// <summary>
        /// Handler for <see cref="DeviceClaimsHandler.DeviceClaimsNeedUpdate"/>.
        /// </summary>
        private void HandleDeviceClaimsNeedUpdate()
        {
            // No controller logic exists outside the logged-in state.
            this._controllerLogic?.ResetDeviceClaimUpdateTimer();

            // undo the claims token timer since there might be an in-flight request that will overwrite it.
            this._tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
        }

        /// <summary>
        /// Suspensions raised by the device network logic are always marked as by policy.
        /// </summary>
        private async Task HandleNetworkSuspendAsync()
        {
            await this.SuspendAsync(byPolicy: true).ConfigureAwait(false);
        }

        private void HandleNetworkResume() => this.Resume();

        /// <summary>
        /// Subscribed only while the device network logic exists; it uses _controllerLogic without
        /// a null check.
        /// </summary>
        private void HandleIpAddressChange()
        {
            this._controllerLogic.ResetRetryTimer();
            this._controllerLogic.ResetDeviceClaimUpdateTimer();

            // use short timer for entitlements update since the tokens might include a SourceIp
            // that is no longer valid.
            this._tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
        }

        /// <summary>
        /// Copies the update link and the GNOME Software flag, and derives the downloading and
        /// error flags from the state; any other state clears both flags. Runs synchronously and
        /// returns a finished task.
        /// </summary>
        private Task HandleUpdateStateChangedAsync(UpdateClientResult updateResult)
        {
            var updateClientData = this._statusProvider.AppSettings.UpdateClientData;
            updateClientData.UpdateLink = updateResult.UpdateLink;
            updateClientData.IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware;
            updateClientData.IsDownloading = updateResult.State == UpdateClientState.Downloading;
            updateClientData.HasError = updateResult.State == UpdateClientState.Error;

            this._statusProvider.SendCurrentState();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Before LoggedInState the consumable is queued in the login data, and PrepareStateAsync
        /// later hands the queue over; afterwards it goes straight to the user action logic.
        /// </summary>
        private async Task AddConsumableAsync(IConsumable updateConsumable)
        {
            if (this._userActionLifeCycleLogic == null)
            {
                this._loginData.Consumables.Add(updateConsumable);
            }
            else
            {
                await this._userActionLifeCycleLogic.ConsumeAsync(updateConsumable);
            }
        }

        /// <summary>
        /// Only failed launches produce a consumable; successful ones are ignored.
        /// </summary>
        private async Task HandleAppShortcutLaunchedAsync(string uri, string source, bool succeeded)
        {
            // send failure info on the UI channel
            if (!succeeded)
            {
                // Queued in the login data while no user action logic exists.
                await this.AddConsumableAsync(new UnsupportedShortcutConsumable(source)).ConfigureAwait(false);
            }
        }

        private void HandleSessionDetailsUpdated() => this._statusProvider.SendCurrentState();

        private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
        {
            // Without a sites logic the update is dropped rather than queued.
            this._sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
        }

        /// <summary>
        /// Turns the driver's seconds-idle value into an absolute time: a report of 120 at time T
        /// stores T minus 120 seconds, so EvaluateIdleTimeoutAsync can measure idleness at any
        /// later moment.
        /// </summary>
        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            lock (this._networkActivityLock)
            {
                this._lastNetworkActivity =
                    DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
            }
        }

        private async Task IdleTimeoutLogoutAsync(Time currentTime)
        {
            // Credentials are kept only when the identity provider implements IRememberMe with
            // RememberMe set; any other provider has them removed.
            var rememberMe = (this.Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;

            this.Logout(
                !rememberMe,
                new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));
            // When suspended, ProcessAsync runs at once so the queued DisconnectingState is
            // applied now instead of at the next regular call.
            if (this.IsSuspended)
            {
                await ProcessAsync(currentTime);
            }
        }

        private async Task HandleEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
        {
            // Any entitlement update resets the device network timeout, whatever the client type.
            this._deviceNetworkLogic?.ResetTimeout();

            switch (this._clientType)
            {
                // These client types never apply profile settings; the log line appears only when
                // the settings are controlled by an admin.
                case ClientType.Web:
                case ClientType.Connector:
                case ClientType.Sso:
                    if (authorizationData.ProfileSettings is {ControlledByAdmin: true})
                    {
                        Log.Info("Client type doesn't support profile configuration. Disregarding.");
                    }
                    break;
                default:
                    // Settings are applied directly when the controller forces them or the client
                    // is headless; otherwise the status provider is notified without direct
                    // application.
                    var applyDirectly = authorizationData.ProfileSettings?.Force == true || this._clientType == ClientType.Headless;
                    await this._statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(
                        authorizationData.ProfileSettings,
                        this.ConfiguringCollectiveIdentifier,
                        applyProfilesDirectly: applyDirectly);
                    break;
            }

            // Client settings and help URL come from the token provider's current authorization
            // data, not from the argument, and each setter pushes state to the UI.
            this.ClientSettings = this._tokenProvider.AuthorizationData.ClientSettings;
            this.HelpUrl = this._tokenProvider.AuthorizationData.HelpUrl;
            this._settingsManager.UiControllerSettings = UiControllerSettingsContract.FromControllerSettings(this.ClientSettings);

            // apply settings from controller - but only if this
            // instance of the client is not the Windows service
            if (this._clientSettings != null && !this._settingsManager.IsService)
            {
                // Remove credentials if the user previously selected "Keep me signed in" and
                // then, in a second sign-in, it was disabled.
                if (this._clientSettings.KeepMeSignedIn == Toggle.Disabled)
                {
                    Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                    this._secureStorage.RemoveCredentials(this._settingsManager.Profile);
                }

                // overwrite SAML auto sign in setting from controller - but only if this
                // instance of the client is not the Windows service
                if (this._clientSettings.SamlAutoSignIn != Toggle.Undefined)
                {
                    this._statusProvider.SetAutoSaml(this._clientSettings.SamlAutoSignIn == Toggle.Enabled);
                }

                if (this._clientSettings.AutoStart != Toggle.Undefined)
                {
                    this._statusProvider.SetAutoStart(this._clientSettings.AutoStart == Toggle.Enabled);
                }
            }

            Log.Trace($"Client auto-update URL '{authorizationData.ClientUpdateUrl}'");
            // A missing or empty URL means no update is offered, so nothing after this runs.
            if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
            {
                return;
            }

            if (this._disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Log.Debug($"Found client update URL '{authorizationData.ClientUpdateUrl}'");
            // A false result is only logged; no retry happens here, and the next entitlement
            // update with a URL triggers again.
            var updateTriggered = await this._versionUpdateLogic.TriggerVersionUpdateAsync(
                authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate).ConfigureAwait(false);
            if (!updateTriggered)
            {
                Log.Warn("Failed to trigger client version update.");
            }
        }

        public void HandleConnectionStatusChanged()
        {
            this._statusProvider.SendCurrentState();
        }

        /// <summary>
        /// Subscribed to the controller login API, the sites logic and the controller logic;
        /// returns false when there is no profile group, when under one minute has passed since the
        /// group's first failure, or when DNS is unresponsive.
        /// </summary>
        private async Task<bool> HandleOnCollectiveFailoverTriggeredAsync()
        {
            if (!this._statusProvider.IsProfileGroup)
            {
                return false;
            }
            Log.Info("Collective failover triggered.");

            var firstUnavailableAt = this._statusProvider.GetFirstUnavailableAtInGroup();
            // Subtracting DateTimeOffset values compares instants, so mixing Now with the stored
            // value is independent of time zone. Example: first failure 30 seconds ago gives 0.5
            // minutes, which is below 1, so failover waits.
            var minutesSinceAllProfilesFailed = (DateTimeOffset.Now - firstUnavailableAt).TotalMinutes;
            var retryProfileSwitchDelay = 1;
            if (minutesSinceAllProfilesFailed < retryProfileSwitchDelay)
            {
                Log.Warn("All profiles are unavailable. Waiting until next retry.");
                return false;
            }
            if (!await this._controllerLoginApi.IsDnsResponsive().ConfigureAwait(false))
            {
                Log.Info("Looks like a local network problem, skipping failover.");
                return false;
            }

            // On failover this profile is marked unavailable, auto login is enabled and the setup
            // logic picks a profile again.
            this.UnavailableAt = DateTimeOffset.UtcNow;
            this._statusProvider.ShouldAutoLogin = true;
            this._statusProvider.MarkCollectiveFailoverPending();
            this._statusProvider.SetupLogic.RefreshSelectedProfile();
            return true;
        }

        /// <summary>
        /// Prepares the state and passes the Process call to the state it handles.
        /// </summary>
        public async Task ProcessAsync(Time currentTime)
        {
            // A logout queued since the last tick is applied before the current state processes,
            // so the tick runs in the new state.
            await this.UpdateToQueuedStateAsync();

            try
            {
                await this._internalState.ProcessAsync(currentTime);
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is handled: the controller and login logics are
                // disposed but their fields stay set and the state is unchanged; other exceptions
                // reach the caller.
                Log.Warn("InvalidOperationException in Session Process: " + ex.Message);
                if (this._controllerLogic != null)
                {
                    await this._controllerLogic.DisposeAsync().ConfigureAwait(false);
                }
                if(this._loginLogic != null)
                {
                    await this._loginLogic.DisposeAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// True only when the first pending login action carries an error message with code 402;
        /// false when there is no such action or message.
        /// </summary>
        public bool IsLicenseExpiredErrorMessage() =>
            this._statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.ErrorMessage?.Code == 402;

        /// <summary>
        /// Does nothing when no pending login action exists.
        /// </summary>
        public void ClearLoginErrorMessage() =>
            this._statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.RemoveErrorMessage();

        /// <summary>
        /// Processes the sub logics when the state is "connected", currently contains most of the logic.
        /// </summary>
        internal async Task ProcessSubLogicAsync(Time currentTime)
        {
            // When the platform says the client should not run, no sub logic is processed this
            // tick.
            if (!this._platformTools.ShouldIBeRunning)
            {
                return;
            }

            // Device network logic runs even while suspended; everything after the suspension
            // check is skipped then.
            await this._deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
            if (this.IsSuspended)
            {
                // Don't process any other sub logic when the session is suspended/paused.
                return;
            }

            // Order per tick: user actions, controller, VPN driver, site synchronization, client
            // apps, then the site list shown to the UI.
            await this._userActionLifeCycleLogic.ProcessAsync();

            await this._controllerLogic.ProcessAsync(currentTime);

            this.ProcessVpnDriver(currentTime);

            // The change flag from the site status provider tells the sites logic whether the site
            // set differs from the last call.
            var hasChanged = this._siteStatusProvider.GetSitesOnChange(out var sites);
            await this._sitesLogic.SynchronizeSitesAsync(sites, hasChanged, currentTime).ConfigureAwait(false);

            await this._clientAppLogic.ProcessAsync();

            this.UpdateAvailableSites();
        }

        /// <summary>
        /// An incompatible driver is only logged and the session continues; a malfunctioning driver
        /// queues a logout that keeps credentials and shows the driver's message.
        /// </summary>
        private void ProcessVpnDriver(Time currentTime)
        {
            try
            {
                this._vpnDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error("Incompatible TUN driver detected. Details: " + ex.Message);
            }
            catch (VpnDriverMalfunctionException ex)
            {
                Log.Error("Error in TUN driver. Error: " + ex.Message);
                this.Logout(false, new ErrorMessage(ex.Message));
            }
        }

        internal async Task ProcessLoggingInAsync(Time currentTime)
        {
            // The pending logout message and credential flag go to the login logic, and the
            // message is cleared after this first call even if login is still running.
            var loginFinished = await this._loginLogic.ProcessAsync(this._logoutErrorMessage, _removeCredentialsOnLogout, currentTime);
            this._logoutErrorMessage = null;
            // Login may take many ticks; each unfinished tick just returns and tries again next
            // time.
            if (!loginFinished)
            {
                return;
            }

            Log.Debug("Login finished.");
            // Moves to LoggedInState with the configured connecting timeout; the sub logics used
            // below are the ones PrepareStateAsync creates for that state.
            await this.UpdateInternalStateAsync(new LoggedInState(this, this._settingsManager.TimeoutSettings.ConnectingStatusTimeout));

            if (this._deviceNetworkLogic != null)
            {
                // Processes the network logic since the first bootstrap can take a while and causes
                // the background-job-polling to die.
                await this._deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
            }
            // The VPN driver is processed here and again inside ProcessSubLogicAsync when the
            // platform should run and the session is not suspended.
            this.ProcessVpnDriver(currentTime);
            // Finish setting up the connected state or sub logics should be invoked with a delay.
            await this.ProcessSubLogicAsync(currentTime);
        }

        internal async Task ProcessDisconnectingAsync()
        {
            Log.Info("Disconnecting.");
            // Only with credential removal are login settings, cookies, remember-me and the
            // certificate pin of a certificate-based identity provider cleared.
            if (this._removeCredentialsOnLogout)
            {
                this.ClearLoginSettings();
                this._platformTools.ClearCookies();
                this._statusProvider.AppSettings.Setup.ClearRememberMe();
                (this.Profile.IdentityProvider as IdentityProviders.CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
            }
            this.Logout();
            this._statusProvider.NotifyOnLogout(this._removeCredentialsOnLogout, this._logoutErrorMessage);
            // The controller's keep-signed-in policy is copied into the login data so the next
            // login in this instance still sees it after this session's settings are gone.
            this._loginData.ForceKeepMeSignedIn = this.ClientSettings?.KeepMeSignedIn;
            await this.ActionCenter.CleanUpAsync().ConfigureAwait(false);
            this.SessionDetailsHandler.CleanUp();
            //If there are some changes done to profile configuration in StatusProvider, clean up unsaved changes
            this._statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
            // Switches back to LoggingInState, which gets a new login logic from
            // PrepareStateAsync.
            await this.UpdateInternalStateAsync(new LoggingInState(this));
            // Set after the transition; the login logic reads auto login through a delegate at
            // call time, so it sees this false value.
            this._statusProvider.ShouldAutoLogin = false;
            // Unavailable marks of the group are reset before the profile is selected again, so
            // every profile can be chosen.
            this._statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
            this._statusProvider.SetupLogic.RefreshSelectedProfile();
            Log.Debug($"Disconnect complete, internal state '{this._internalState}'");
        }

        /// <summary>
        /// For LoggingInState a new login logic is created with the shared login data, an
        /// auto-login delegate read on each call and an SSO flag; for LoggedInState the connected
        /// sub logics are built, and other states need nothing.
        /// </summary>
        public async Task PrepareStateAsync(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.PrintClassName()}'");
            switch (internalState)
            {
                case LoggingInState:
                    this._loginLogic = this._loginLogicFactory.Create(
                            this._loginData, () => this._statusProvider.ShouldAutoLogin, this._clientType == ClientType.Sso);
                break;

                case LoggedInState:
                    // Build order matters: the site status provider comes first because the device
                    // network, VPN driver, sites and controller logics take it, and the user
                    // action logic precedes those that take it.
                    this._siteStatusProvider = this._connectedLogicFactory.CreateSiteStatusProvider(this._loginData);
                    this._deviceNetworkLogic = this._connectedLogicFactory.CreateDeviceNetworkLogic(this._siteStatusProvider);
                    this._deviceNetworkLogic.Initialize();
                    this._deviceNetworkLogic.OnSuspendAsync += this.HandleNetworkSuspendAsync;
                    this._deviceNetworkLogic.OnResume += this.HandleNetworkResume;
                    this._deviceNetworkLogic.OnIpAddressChange += this.HandleIpAddressChange;
                    this._vpnDriverLogic = this._connectedLogicFactory.CreateVpnDriverLogic(this._siteStatusProvider);

                    this._vpnDriverLogic.OnNetworkIdleStatus += this.HandleNetworkIdleStatus;
                    // Resetting the last activity here starts network idleness from the moment of
                    // login rather than from construction or an earlier session.
                    lock (this._networkActivityLock)
                    {
                        this._lastNetworkActivity = DateTimeOffset.UtcNow;
                    }

                    this._userActionLifeCycleLogic =
                        this._connectedLogicFactory.CreateUserActionLifeCycleLogic(this._loginData);
                    // Consumables queued in the login data by AddConsumableAsync while no user
                    // action logic existed are handed over here; a message of the day already
                    // confirmed for the controller is not asked again.
                    this._loginData.Consumables.RemoveAll(consumable => consumable is MotdConsumable motd &&
                        this._settingsManager.ConfirmedMessagesOfTheDay.GetValueOrDefault(motd.Collective) == motd.Message);
                    // The whole remaining queue is handed over at once.
                    await this._userActionLifeCycleLogic.ConsumeAsync(this._loginData.Consumables);

                    this._sitesLogic = this._connectedLogicFactory.CreateSitesLogic(this._tokenProvider,
                        this._userActionLifeCycleLogic, this._siteStatusProvider);
                    // All sites becoming unavailable goes to the same failover handler as the
                    // controller events.
                    this._sitesLogic.OnAllSitesUnavailableAsync += this.HandleOnCollectiveFailoverTriggeredAsync;
                    this._clientAppLogic = this._connectedLogicFactory.CreateClientAppLogic(
                            this._tokenProvider, this._sitesLogic, this._userActionLifeCycleLogic);

                    // Site entitlements are parsed right away from the current authorization data
                    // instead of waiting for the next token update.
                    this._clientAppLogic.ParseEntitlementToken(this._tokenProvider.AuthorizationData.SiteEntitlements);
                    this._controllerLogic = this._connectedLogicFactory.CreateControllerLogic(
                        this._loginData, this._userActionLifeCycleLogic, this._siteStatusProvider);

                    this._controllerLogic.OnLogout += this.Logout;
                    this._controllerLogic.OnCollectiveFailoverTriggeredAsync += this.HandleOnCollectiveFailoverTriggeredAsync;
                    this._controllerLogic.OnRefreshSelectedProfile += this.HandleRefreshSelectedProfile;

                    // The site configuration is refreshed only after every component that uses the
                    // site status provider exists.
                    this._siteStatusProvider.UpdateSiteConfig();
                    break;
            }
        }

        /// <summary>
        /// Leaving LoggedInState disposes only the controller and user action logics and detaches
        /// the idle callback; device network, VPN driver, site status, sites and client app logics
        /// stay until DisconnectingState is discarded.
        /// </summary>
        public async Task DiscardStateAsync(IInternalState internalState)
        {
            Log.Debug($"Discard state '{internalState.PrintClassName()}'");
            switch (internalState)
            {
                case LoggingInState:
                    // The login logic reference is dropped without disposal here; DisposeAsync
                    // disposes it only while the field is still set.
                    this._loginLogic = null;
                    break;

                case LoggedInState:
                    this._controllerLogic.OnLogout -= this.Logout;
                    this._controllerLogic.OnCollectiveFailoverTriggeredAsync -= this.HandleOnCollectiveFailoverTriggeredAsync;
                    this._controllerLogic.OnRefreshSelectedProfile -= this.HandleRefreshSelectedProfile;
                    if (this._controllerLogic != null)
                    {
                        await this._controllerLogic.DisposeAsync().ConfigureAwait(false);
                    }

                    this._controllerLogic = null;

                    await this._userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
                    this._userActionLifeCycleLogic = null;

                    this._vpnDriverLogic.OnNetworkIdleStatus -= this.HandleNetworkIdleStatus;
                    break;

                case DisconnectingState:
                    this._deviceNetworkLogic.OnSuspendAsync -= this.HandleNetworkSuspendAsync;
                    this._deviceNetworkLogic.OnResume -= this.HandleNetworkResume;
                    this._deviceNetworkLogic.OnIpAddressChange -= this.HandleIpAddressChange;
                    this._deviceNetworkLogic.Dispose();
                    this._deviceNetworkLogic = null;

                    this._vpnDriverLogic.Dispose();
                    this._vpnDriverLogic = null;

                    this._siteStatusProvider.Dispose();
                    this._siteStatusProvider = null;

                    this._sitesLogic.OnAllSitesUnavailableAsync -= this.HandleOnCollectiveFailoverTriggeredAsync;
                    await this._sitesLogic.DisposeAsync().ConfigureAwait(false);
                    this._sitesLogic = null;

                    this._clientAppLogic.Dispose();
                    this._clientAppLogic = null;
                    break;
            }
        }

        /// <summary>
        /// Writes the entitlements of the SessionDetailsHandler (minus JWT tokens):
        ///  * a JSON file containing the entitlements
        /// To the directory specified in @systemTempDir.
        /// Also writes the VPN driver extra info.
        /// </summary>
        /// <param name="systemTempDir">The directory where the entitlements file will be placed.</param>
        public void LogExtraInfo(string systemTempDir)
        {
            // Writes entitlements.json into the given directory, replacing any file of that name.
            var contracts = this.SessionDetailsHandler.GetEntitlementsContracts();
            var sitesJson = Serializer.ToJson(contracts, Serializer.IndentedJson);

            var sitesFilePath = Path.Combine(systemTempDir, "entitlements.json");
            File.WriteAllText(sitesFilePath, sitesJson);

            // The VPN driver part is written only while a driver exists.
            this._vpnDriverLogic?.LogExtraInfo();
        }

        /// <summary>
        /// Applies a state queued by the public Logout; without one it does nothing.
        /// </summary>
        private async Task UpdateToQueuedStateAsync()
        {
            if (this._queuedState is null)
            {
                return;
            }

            // queued states are only initiated explicitly so always log them
            Log.Debug($"Queued state '{this._queuedState}' ({this.Profile.ToLogString()})");
            await this.UpdateInternalStateAsync(this._queuedState);
            // Cleared even when the transition was refused, so a refused queued state is dropped
            // rather than retried.
            this._queuedState = null;
        }

        private async Task UpdateInternalStateAsync(SessionLogicState newState)
        {
            // The current state decides whether the move is allowed; a refusal leaves
            // _internalState untouched and is not reported to the caller.
            if (!await this._internalState.DoTransitionAsync(newState))
            {
                return;
            }

            // only log state changes
            Log.Info($"NewLogicState '{newState}', prev '" +
                $"{this._internalState}' ({this.Profile.ToLogString()})");
            this._internalState = newState;
        }
    }
}
