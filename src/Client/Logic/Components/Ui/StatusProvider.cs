/*
 * Sits between the UI and the session layer. UI calls such as logout, suspend, profile switching
 * and settings changes are forwarded to SessionCollectionLogic, SetupLogic and the settings
 * manager, and events from the current session's action center and details handler are re-raised
 * as this class's own events. Most state changes end in SendCurrentState, which raises
 * OnSendCurrentState so listeners re-read the exposed properties. AppSettings is the shared
 * mutable state that the UI-facing setters write into. SessionCollectionLogic is not a constructor
 * argument, so it must be assigned before any member that dereferences it, such as Logout,
 * SuspendAsync or ProfileSelectionOngoing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui;

public class StatusProvider : IActionCenterConsumer
{
    private readonly LogPackageHandler _logPackageHandler;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly ISystemInformationProvider _systemInformationProvider;
    public readonly AppSettings AppSettings;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    /// <summary>
    /// Set by ReloadWebProfiles when a reload signal arrives while the status is not Idle. Logout
    /// consumes it and runs the deferred reload once, clearing the flag first.
    /// </summary>
    private bool _profilesNeedReload;

    /// <summary>
    /// These three defaults are returned by AppShortcutStore, ClientSettings and
    /// SessionDetailsHandler when there is no current session, so callers get an object instead of
    /// null.
    /// </summary>
    private readonly AppShortcutStore _defaultShortcutStore = new();
    private readonly ControllerDefinedClientSettings _clientSettingsDefault = new();
    private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new();

    public event SuspendOrResumeDelegate OnSuspendOrResume;
    public event CleanUpStateDelegate OnCleanUpState;
    public event SendCurrentStateDelegate OnSendCurrentState;
    public event SendStoredSettingsDelegate OnSendStoredSettings;
    public event ShutdownDelegate OnShutdown;
    public event ReadyDelegate OnReady;
    public event Func<Task> OnPendingConsumerActionsUpdatedAsync;
    public event SamlLinkDelegate OnSendSamlLink;
    public event WeblinkActivatedDelegate OnSendWeblink;
    public event LogoutDelegate OnLogout;
    public event Action OnWebStatusUpdated;

    private readonly SessionCollection _sessionCollection;
    private SessionCollectionLogic _sessionCollectionLogic;
    public SetupLogic SetupLogic { get; }

    /// <summary>
    /// Each assignment subscribes this instance to the new logic's events, including writing the
    /// selected profile id into the settings manager. Assign it before using members that read
    /// _sessionCollectionLogic, because none of them check for null.
    /// </summary>
    public SessionCollectionLogic SessionCollectionLogic
    {
        private get => _sessionCollectionLogic;
        set
        {
            _sessionCollectionLogic = value;
            _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
            _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
            _sessionCollectionLogic.OnProfileSelected += (profileId) => _settingsManager.Profile = profileId;
        }
    }

    /// <summary>
    /// Both forward directly to _sessionCollectionLogic and throw NullReferenceException if it was
    /// never assigned.
    /// </summary>
    public bool IsSessionFallback() => _sessionCollectionLogic.IsFallbackSession();
    public DateTimeOffset GetFirstUnavailableAtInGroup() => _sessionCollectionLogic.GetFirstUnavailableAtInGroup();

    /// <summary>
    /// Every per-session property below resolves through this, so its values follow the session
    /// collection as soon as it switches its current session.
    /// </summary>
    private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;
    public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;
    public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;
    public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;
    public string HelpUrl => CurrentSessionLogic?.HelpUrl;
    public bool ShouldAutoLogin { get; set; }
    /// <summary>
    /// Unlike the properties around it, this one has no null-conditional, so it needs a current
    /// session with a profile. It is true when that profile has any Grouping.
    /// </summary>
    public bool IsProfileGroup => CurrentSessionLogic.Profile.Grouping is not null;
    public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;
    /// <summary>
    /// With no session the status falls back to Idle.
    /// </summary>
    public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;
    public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;
    /// <summary>
    /// Null when there is no session. Once a session exists, Profile itself is read without a null
    /// check.
    /// </summary>
    public string CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;
    public bool HasPendingVersionUpdate => _versionUpdateLogic.HasPendingVersionUpdate();

    /// <summary>
    /// Controls whether account creation/selfservice should be disabled in the UI due
    /// to the profiles being controlled by a managing collective.
    /// </summary>
    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _settingsManager.ProfilesControlledByAdminCollectives;
        set => _settingsManager.ProfilesControlledByAdminCollectives = value;
    }


    /// <summary>
    /// Wires the event subscriptions: setup updates re-send state, log saving goes to
    /// HandleSaveLogs, secure-storage reloads trigger ReloadWebProfiles, and session changes and
    /// profile-switch starts go to their handlers.
    /// </summary>
    public StatusProvider(
        SetupLogic setupLogic,
        LogPackageHandler logPackageHandler,
        ISettingsManager settingsManager,
        ISecureStorage secureStorage,
        ISystemInformationProvider systemInformationProvider,
        IVersionUpdateLogic versionUpdateLogic,
        AppSettings appSettings,
        SessionCollection sessionCollection)
    {
        SetupLogic = setupLogic;
        _versionUpdateLogic = versionUpdateLogic;
        SetupLogic.OnSetupUpdated += SendCurrentState;
        _logPackageHandler = logPackageHandler;
        _logPackageHandler.OnSaveLogs += HandleSaveLogs;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _secureStorage.OnReload += ReloadWebProfiles;
        _systemInformationProvider = systemInformationProvider;
        AppSettings = appSettings;

        _sessionCollection = sessionCollection;
        _sessionCollection.OnSessionChanging += HandleSessionChanging;
        _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
    }

    public List<IAction> GetPendingConsumerActions()
    {
        // With no action center a new empty list is returned, so callers can iterate the result
        // without a null check.
        return ActionCenter == null ? new List<IAction>() : ActionCenter.GetPendingConsumerActions();
    }

    public IUserAction GetUserActionFromId(string id)
    {
        return ActionCenter?.GetUserActionFromId(id);
    }

    public void HandleIsClientUpdatingState(bool isUpdating)
    {
        AppSettings.UpdateClientData.IsClientUpdating = isUpdating;
        SendCurrentState();
    }

    private void HandleOnStartProfileSwitch()
    {
        // Records the switch start with a local-time timestamp, and HandleOnFinishProfileSwitch
        // later replaces it with Done.
        AppSettings.LastProfileSwitch = new SwitchingProfileInformation
        {
            SwitchingStatus = ProfileSwitching.Switching,
            Timestamp = new DateTimeOffset(DateTime.Now)
        };
        SendCurrentState();
    }
    
    private void HandleOnFinishProfileSwitch()
    {
        // Only a switch currently marked Switching becomes Done, so a finish event with no
        // preceding start changes nothing and sends no state.
        if (AppSettings.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Switching)
        {
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation
            {
                SwitchingStatus = ProfileSwitching.Done,
                Timestamp = new DateTimeOffset(DateTime.Now)
            };
            SendCurrentState();
        }
    }
    
    private void HandleSessionChanging(ISessionLogic sessionLogic)
    {
        // Detaches from whatever ActionCenter currently resolves to before attaching to
        // sessionLogic. In C# removing a handler that was never attached is a no-op, so this costs
        // nothing for the first session. It also keeps an action center that is seen again from
        // delivering each event twice.
        if (ActionCenter != null)
        {
            ActionCenter.OnPendingConsumerActionsUpdatedAsync -= NotifyOnPendingConsumerActionsUpdatedAsync;
            ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
            ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
            ActionCenter.OnSendCurrentState -= SendCurrentState;
        }
        
        // This check always passes, because SessionDetailsHandler falls back to the default
        // instance when no session handler exists.
        if (SessionDetailsHandler != null)
        {
            SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
        }

        // A null session leaves everything detached, so no action-center events reach this class
        // until a new session arrives.
        if (sessionLogic == null)
        {
            Log.Info("No session currently in use");
            return;
        }

        sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
        // Raised at once so that listeners refresh the web status for the new session without
        // waiting for its first update.
        OnWebStatusUpdated?.Invoke();
        Log.Debug("Session has been updated");
        sessionLogic.ActionCenter.OnPendingConsumerActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
        sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
        sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
        sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
    }
    
    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    public void CleanState()
    {
        Log.Debug("Clean state");
        OnCleanUpState?.Invoke();
    }

    public void Logout(bool clearCredentials)
    {
        Log.Debug("Logging out");
        _sessionCollectionLogic.Logout(clearCredentials);

        // A profile reload deferred by ReloadWebProfiles runs here, after the logout. The flag is
        // cleared first so the reload runs only once, and the returned task is not awaited.
        if (_profilesNeedReload)
        {
            _profilesNeedReload = false;
            SetupLogic.ReloadProfilesForWebAsync();
        }
    }

    public async Task SuspendAsync()
    {
        Log.Debug("Suspending");
        await SessionCollectionLogic.SuspendAsync();
        // State is broadcast only after the suspension has finished, through
        // NotifyOnSuspendOrResume.
        NotifyOnSuspendOrResume();
    }

    public void Resume()
    {
        Log.Debug("Resuming");
        SessionCollectionLogic.Resume();
        NotifyOnSuspendOrResume();
    }

    public void Shutdown()
    {
        Log.Debug("Shutting down");
        OnShutdown?.Invoke();
    }

    public void SwitchProfile(string id)
    {
        Log.Debug("Switch profile " + id);
        // The returned task is not awaited, so this method returns before the profile is set.
        SetupLogic.SetProfileAsync(id);
    }

    public void AbortProfileSelection() => _sessionCollectionLogic.AbortProfileSelection();

    public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

    public void MarkCollectiveFailoverPending() => _sessionCollectionLogic.MarkFailoverPending();

    public bool CollectiveFailoverJustCompleted => _sessionCollectionLogic.FailoverJustCompleted;

    public void ClearCollectiveFailoverJustCompleted() => _sessionCollectionLogic.ClearFailoverJustCompleted();

    public void ReloadWebProfiles()
    {
        Log.Info("Signal received for reloading web profiles.");

        // A reload is applied at once only while Idle. For any other status the flag is set and
        // the reload happens on the next Logout.
        if (ConnectionStatus == ConnectionStatus.Idle)
        {
            SetupLogic.ReloadProfilesForWebAsync();
        }
        else
        {
            _profilesNeedReload = true;
        }
    }
    
    public void ClearProfiles()
    {
        // Each RemoveProfileAsync task is started without being awaited.
        foreach (Profile profile in _sessionCollection.Profiles)
        {
            SetupLogic.RemoveProfileAsync(profile);
        }
    }
    
    public void WipeData()
    {
        Log.Debug("Wiping data");
        // Both stores are wiped in this order. No state is sent and sessions are not touched here.
        _secureStorage.Wipe();
        _settingsManager.Wipe();
    }
    
    public void Ready(ReadyParams readyParams)
    {
        // Serialization runs only when debug logging is on, which avoids its cost otherwise.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"NotifyOnReady with '{Shared.Utility.Json.Serializer.ToJson(readyParams)}'");
        }
        Log.Trace("Received ready");

        // Only a non-empty blob is loaded. AutoSaml and NoIntroMessage are copied from the
        // settings manager only after SaveFromBlob has run; without a blob, AppSettings keeps its
        // current values.
        if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
        {
            Log.Info("Received storage blob from the UI.");
            _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);

            AppSettings.AutoSaml = _settingsManager.AutoSaml;
            AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
            // When NoIntroMessage is set, the portal banner is marked as shown on the current
            // session's details, or on the default handler when there is no session.
            if (AppSettings.NoIntroMessage)
            {
                SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
            }
        }

        // ShouldAutoLogin is assigned after OnReady and the state broadcast, so those handlers
        // still see the previous value.
        OnReady?.Invoke();
        SendCurrentState();
        ShouldAutoLogin = readyParams.AutoLogin;
    }

    /// <summary>
    /// Each of these setters writes AppSettings first and then persists it through UpdateSettings,
    /// which also broadcasts state.
    /// </summary>
    public void SetAutoStart(bool autoStart)
    {
        AppSettings.AutoStart = autoStart;
        UpdateSettings(AppSettings);
    }

    public void SetAutoSaml(bool autoSaml)
    {
        AppSettings.AutoSaml = autoSaml;
        UpdateSettings(AppSettings);
    }

    public void SetPinCaching(bool pinCaching)
    {
        AppSettings.PinCaching = pinCaching;
        UpdateSettings(AppSettings);
    }
        
    public void SetLocale(string locale)
    {
        // Unlike the other setters, this touches neither AppSettings nor the settings manager and
        // sends no state.
        Log.Info($"Setting locale to {locale}.");
        I18NHelper.SetLanguageFromLocale(locale);
    }
    
    public void SetNoIntroMessage(bool noIntroMessage)
    {
        AppSettings.NoIntroMessage = noIntroMessage;
        UpdateSettings(AppSettings);
    }

    public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
    {
        // version is only logged and host is kept in AppSettings. Neither of them reaches the
        // system information provider.
        Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
        _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
        AppSettings.BrowserHost = host;
    }

    public Task<string> SaveLogsAsync() => _logPackageHandler.SaveLogsAsync();

    public void PortalIntroductionShown()
    {
        SessionCollectionLogic.PortalBannerShown();
    }

    public void SendStoredSettings(string secureStorageBlob)
    {
        OnSendStoredSettings?.Invoke(secureStorageBlob);
    }

    private void UpdateSettings(AppSettings settings)
    {
        Log.Trace("[NotifyOnSettingsUpdated]");

        // As a service, AppSettings already holds the caller's change, but it is neither persisted
        // nor broadcast.
        if (_settingsManager.IsService)
        {
            // The service has no way of updating those, it should come from
            // the UI
            return;
        }

        _settingsManager.AutoStart = settings.AutoStart;
        _settingsManager.AutoSaml = settings.AutoSaml;
        _settingsManager.PinCaching = settings.PinCaching;
        _settingsManager.NoIntroMessage = settings.NoIntroMessage;

        // Turning pin caching off removes the cached pin only from the selected profile, and only
        // when its identity provider is a CertificateProvider. The null-conditional chain skips
        // every other case.
        if (!settings.PinCaching)
        {
            (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateProvider)?.SecureCertificate?.RemoveCertificatePin();
        }

        SendCurrentState();
    }

    private void NotifyOnSuspendOrResume()
    {
        Log.Trace("[NotifyOnSuspendOrResume]");
        OnSuspendOrResume?.Invoke();
        SendCurrentState();
    }

    public async Task<(bool, ErrorMessage)> StartUpdatingAsync()
    {
        // The updating flag is broadcast before the await so the UI can show progress.
        AppSettings.UpdateClientData.IsClientUpdating = true;
        SendCurrentState();

        var (succeeded, errorMessage) = await _versionUpdateLogic.StartUpdatingAsync();

        // On success IsClientUpdating stays true. Only a failure clears it and records the error
        // text, which requires errorMessage to be non-null in that case.
        if (succeeded)
        {
            AppSettings.UpdateClientData.HasError = false;
            AppSettings.UpdateClientData.ErrorMessage = null;
        }
        else
        {
            AppSettings.UpdateClientData.HasError = true;
            AppSettings.UpdateClientData.ErrorMessage = errorMessage.Message;
            AppSettings.UpdateClientData.IsClientUpdating = false;
        }

        SendCurrentState();
        return (succeeded, errorMessage);
    }

    public async Task NotifyOnProfileConfigurationsUpdatedAsync(
        ProfileSettingsContract profileSettings,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
        bool applyProfilesDirectly)
    {
        Log.Trace("[NotifyOnProfileConfigurationReceived]");

        // Null settings or a null collective identifier end the call early without sending state.
        if (profileSettings == null)
        {
            Log.Debug("Empty profile configuration received. Disregarding.");
            return;
        }

        if (configuringCollectiveIdentifier == null)
        {
            Log.Warn("Not possible to configure profiles without collective identifier.");
            return;
        }

        // Applying directly turns auto-login on, and nothing in this method turns it off.
        if (applyProfilesDirectly)
        {
            ShouldAutoLogin = true;
        }

        // When SetupLogic reports that a user action is needed, a pending action is added whose
        // callback later applies the configurations from disk. Otherwise any existing action of
        // that kind is removed.
        var needsUserAction = SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly);
        if (needsUserAction)
        {
            await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(() => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
        }
        else
        {
            await SessionCollectionLogic.RemoveProfileConfigurationUserActionAsync().ConfigureAwait(false);
        }

        SendCurrentState();
    }

    private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
    {
        Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
        // Every async subscriber is awaited before the state is broadcast.
        await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
        SendCurrentState();
    }

    private void NotifyOnSendSamlLink(string url, Guid? instance)
    {
        Log.Trace("[NotifyOnSendSamlLink]");

        // Without an instance, only the first subscriber receives the link, invoked dynamically
        // with a null instance. With an instance, every subscriber gets it. For example, with two
        // subscribers a null instance gives one call and a set instance gives two.
        if (!instance.HasValue)
        {
            OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, null);
        }
        else
        {
            OnSendSamlLink?.Invoke(url, instance);
        }
    }

    private void NotifyOnSendWeblink(string url)
    {
        Log.Trace("[NotifyOnSendWeblink]");
        OnSendWeblink?.Invoke(url);
    }

    private void NotifyOnWebStatusUpdated()
    {
        OnWebStatusUpdated?.Invoke();
    }

    public void NotifyOnLogout(bool removeCredentials, ErrorMessage errorMessage)
    {
        Log.Trace("[NotifyOnLogout]");
        OnLogout?.Invoke(removeCredentials, errorMessage);
    }

    private AppShortcutStore HandleSaveLogs(string systemTempDir)
    {
        // Called by the log package handler with a temp directory. The current session, if any,
        // writes extra info there, and the shortcut store (or the default one) is returned.
        CurrentSessionLogic?.LogExtraInfo(systemTempDir);
        return AppShortcutStore;
    }
}
