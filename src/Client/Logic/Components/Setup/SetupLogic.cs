/*
 * Queues setup work as unstarted tasks and runs them one by one from Process, so every change to
 * the shared Setup happens on the thread that calls Process, in the order it was queued. Public
 * methods queue work and raise OnSetupWillBeUpdated at once. Process drains the queue, raises
 * OnSetupUpdated after each task that succeeds, and clears Setup.Loading once the queue is empty.
 * Profiles come from configurations stored on disk, from stored default URLs or the controller URL
 * in settings, or from a collective's configuration, which is compared with the current profiles
 * and applied as additions, updates and removals. For service or web clients, an increasing retry
 * timer re-runs retrieval whenever the queue is idle and the timer has expired.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Setup {
  // Manages and holds states across the profile setting up state.
  // It asynchronously tries to establish a working server profile, retrieving
  // needed tokens and information, constantly keeping it fresh. If at any time
  // it is unable to do so, the necessary information is reset and thus ends
  // up in a "logged out" state.
  public class SetupLogic {
    /// <summary>
    /// Receives Setup.ErrorMessage from InitializeSetup. This is null when stored URLs were
    /// migrated and none failed validation or creation.
    /// </summary>
    public delegate void InitializeSetupResult(string errorMessage);
    public delegate void SetupUpdated();

    private readonly Setup _currentSetup;
    private readonly ISettingsManager _settingsManager;
    private readonly Func<IControllerLoginApi> _controllerLoginApiFactory;
    /// <summary>
    /// Starts inactive. RetrieveSetupAsync restarts it as Normal for service and web clients, and
    /// CreateProfile resets it after a profile is stored.
    /// </summary>
    private readonly RetryTimer _headlessRetryTimer;

    public event Action? OnSetupWillBeUpdated;
    public event SetupUpdated? OnSetupUpdated;
    public event InitializeSetupResult? OnInitializeSetupResult;

    /// <summary>
    /// Set to true once InitializeSetup finds at least one valid stored URL. Nothing in this class
    /// sets it back to false.
    /// </summary>
    public bool WillMigrate { get; private set; }

    /// <summary>
    /// Every task placed here is created unstarted and only runs when Process calls
    /// RunSynchronously. A Task returned to a caller therefore stays incomplete until the next
    /// Process tick.
    /// </summary>
    private readonly ConcurrentQueue<Task> _taskProcessingQueue = new ConcurrentQueue<Task>();

    public SetupLogic(Setup setup, ISettingsManager settingsManager, Func<IControllerLoginApi> controllerLoginApiFactory) {
      _currentSetup = setup;
      _settingsManager = settingsManager;
      _controllerLoginApiFactory = controllerLoginApiFactory;
      _headlessRetryTimer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);
      // Only queues the first retrieval. Nothing touches the setup until Process is first called.
      RetrieveSetupAsync();
    }

    // Tries to retrieve the profiles. Returns nothing.
    public void RetrieveSetupAsync() {
      // Pending configurations from disk are applied before Preload, so that any profiles they
      // store are already in the list built just after.
      _taskProcessingQueue.Enqueue(new Task(() => {
        if (_settingsManager.IsService || _settingsManager.IsWeb) {
          // This restart, together with the idle branch in Process, forms the headless retry loop:
          // each retrieval pushes the next attempt out again.
          _headlessRetryTimer.RestartTimer(Time.GetTimeInSecondsSinceStart(), RetryTimer.Behavior.Normal);
        }

        ApplyProfileConfigurationsFromDisk();
        _currentSetup.Preload();
        var entryIds = _currentSetup.Profiles.Select(p => p.ExtractedId).ToList();
        var profileId = _settingsManager.Profile;

        // With no profiles at all, the code falls back to migrating URLs kept in settings.
        if (entryIds.Count == 0) {
          Log.Info("No profiles found. Checking stored setup.");
          InitializeSetup();
          return;
        }

        // A stored profile id that no longer exists is replaced and saved. For example, a stored
        // id "b" with entries ["a","c"] becomes "a".
        if (!entryIds.Contains(profileId)) {
          var first = entryIds.First();
          _settingsManager.Profile = first;
          profileId = first;
        }

        _currentSetup.SetProfile(profileId);
      }));

      // Raised when the work is queued, before it runs.
      OnSetupWillBeUpdated?.Invoke();
    }

    private void InitializeSetup() {
      _currentSetup.ErrorMessage = null;
      var storedDefaultProfiles = _settingsManager.DefaultProfiles ?? new List<string>();
      var controllerUrlInSettings = _settingsManager.ControllerUrl?.ToString();
      // Candidates are the default profiles followed by the settings URL, keeping only non-empty
      // entries that pass CheckProfile. For example, defaults ["x","y"] and settings URL "z", with
      // "y" failing validation, give ["x","z"], and ErrorMessage keeps the error for "y".
      var urlsToTry = storedDefaultProfiles.Append(controllerUrlInSettings).Where(x => !string.IsNullOrEmpty(x) && CheckProfile(x)).ToList();
      if (!urlsToTry.Any()) {
        Log.Info("No setup is stored.");

        // Tells apart "something is configured but all of it is invalid", which reports
        // CheckProfile's message or InvalidControllerUrl, from "nothing is configured".
        if (storedDefaultProfiles.Any() || !string.IsNullOrEmpty(controllerUrlInSettings)) {
          _currentSetup.ErrorMessage ??= DisplayMessages.InvalidControllerUrl;
          OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
        } else {
          OnInitializeSetupResult?.Invoke("No profiles configured.");
        }
      } else {
        Log.Info("Found stored default profile(s).");
        WillMigrate = true;
        var newProfiles = new List<Profile>();
        // Each URL contacts its controller. When several fail with ErrorMessageException, only the
        // last message is kept. Any other exception leaves this loop and faults the queued task.
        foreach (var urlToTry in urlsToTry) {
          try {
            var profile = CreateProfile(urlToTry);
            newProfiles.Add(profile);
          } catch (ErrorMessageException e) {
            _currentSetup.ErrorMessage = e.ErrorMessage.Message;
          }
        }

        if (newProfiles.Count > 0) {
          _currentSetup.Preload();
          // Prefers the profile matching the stored id; otherwise it uses the last one created,
          // which is the settings URL when that URL was valid and created successfully.
          var profileToUse = newProfiles.Find(profile => profile.ExtractedId == _settingsManager.Profile) ?? newProfiles.Last();
          _currentSetup.SetProfile(profileToUse);
        }

        OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
      }
    }

    /// <summary>
    /// Validates against the admin-controlled collectives listed in settings. On failure it also
    /// overwrites Setup.ErrorMessage, which InitializeSetup then reports.
    /// </summary>
    private bool CheckProfile(string url) {
      try {
        UrlFormatter.ValidateControllerUrl(url, _settingsManager.ProfilesControlledByAdminCollectives, out _);
      } catch (UrlException ex) {
        if (ex.UserFriendlyError == DisplayMessages.ProfilesControlledByAdmin) {
          Log.Warn($"Stored profile cannot be applied because the Collective's Client profile configuration still has control. Please use the configurator tool to re-claim control.");
        } else {
          Log.Warn(ex.Message);
        }


        _currentSetup.ErrorMessage = ex.UserFriendlyError;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Unlike the other queued operations, this one does not raise OnSetupWillBeUpdated. The
    /// returned task completes once Process runs it.
    /// </summary>
    public Task AcceptUserApprovalAsync() {
      var task = new Task(() => { _currentSetup.AcceptUserApproval(); });
      _taskProcessingQueue.Enqueue(task);
      return task;
    }

    /// <summary>
    /// Reads the setup directly, without going through the queue, so it can see state from before
    /// queued changes have run.
    /// </summary>
    public Profile? FindProfile(Uri controllerUrl, string identityProviderName) {
      return _currentSetup.FindProfile(controllerUrl, identityProviderName);
    }

    public IList<Profile> ListProfiles() {
      return _currentSetup.FetchAllProfiles();
    }

    // Creates and sets as current a profile from the given URL.
    // Returns the created Profile
    // Throws if unable to create a Profile with given URL.
    public Task<Profile> CreateNewProfileAsync(string url) {
      OnSetupWillBeUpdated?.Invoke();
      var task = new Task<Profile>(() => {
        var profile = CreateProfile(url);
        _currentSetup.SetProfile(profile);
        // The profile is selected before it is synchronized, so the synchronization applies to the
        // now-current profile.
        _currentSetup.SynchronizeProfile(profile);
        return profile;
      });
      _taskProcessingQueue.Enqueue(task);
      return task;
    }

    private Profile CreateProfile(string url) {
      Log.Info("Creating a profile.");
      try {
        // Collectives are taken from the stored profiles' ConfiguringCollective values, distinct
        // and non-empty. This differs from CheckProfile, which uses the list kept in settings.
        var profilesControlledByAdminCollectives = _currentSetup.FetchAllProfiles().Select(x => x.ConfiguringCollective).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
        var controllerUrl = UrlFormatter.ValidateControllerUrl(url, profilesControlledByAdminCollectives, out var urlConfigContract);

        var controller = new ControllerUrl(controllerUrl, urlConfigContract.Spa);
        // The login API instance is disposed as soon as the controller has been contacted.
        using (var controllerApi = _controllerLoginApiFactory()) {
          controllerApi.InitializeController(controller, urlConfigContract.CaFingerprint, urlConfigContract.IdentityProviderName, urlConfigContract.NextCaFingerprint, out var identityProvider, out var caCertificate, out var next);
          // Without a configured name, a host h and identity provider p give the name "h-p".
          var name = urlConfigContract.ProfileName ?? controllerUrl.Host + "-" + identityProvider.Name;
          // A next fingerprint returned by the controller takes precedence over the one in the URL
          // configuration.
          var newProfile = new Profile(name, controller, next ?? urlConfigContract.CaFingerprint, identityProvider);
          _currentSetup.StoreProfile(newProfile, caCertificate);
          _headlessRetryTimer.Reset();
          return newProfile;
        }
      } catch (UrlException ex) {
        Log.Info(ex.Message);
        throw new ErrorMessageException(ex.UserFriendlyError);
      } catch (Exception ex) {
        Log.Warn("Failed to create profile: " + ex.Message);
        throw;
      }
    }

    public Task ApplyProfileConfigurationsFromDiskAsync() {
      var task = new Task(ApplyProfileConfigurationsFromDisk);
      _taskProcessingQueue.Enqueue(task);
      OnSetupWillBeUpdated?.Invoke();
      return task;
    }

    /// <summary>
    /// Configurations are read and deleted in a single call, so one that fails is logged and not
    /// retried from disk.
    /// </summary>
    private void ApplyProfileConfigurationsFromDisk() {
      foreach (var (configuringCollectiveIdentifier, profileContract) in _currentSetup.GetAndDeleteProfileConfigurations()) {
        try {
          ApplyProfileConfiguration(profileContract.ToProfileConfigurations(), configuringCollectiveIdentifier);
        } catch (Exception e) {
          Log.Error("Failed to apply profile configuration: " + e.Message);
        }
      }
    }

    /// <summary>
    ///   Try to add new and update existing Evsatix SDP client profiles based on Configurator Tool directions.
    /// </summary>
    /// <param name="profileSettings">Contains the directions and profile configurations for a specific collective.</param>
    /// <param name="configuringCollectiveIdentifier">Collective identifier.</param>
    /// <param name="applyProfilesDirectly">Always true for sessions. Headless clients are false until user approval.</param>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings,  ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly) {
      // When a collective gives up control, its fingerprint is removed from the profiles and from
      // the settings list, and the method returns false.
      if (!profileSettings.ControlledByAdmin) {
        _currentSetup.RemoveConfiguringCollectiveForCaFingerprint(configuringCollectiveIdentifier.CaFingerprint);
        _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives.RemoveIfPresent(configuringCollectiveIdentifier.CaFingerprint);
        return false;
      }

      var configuredProfiles = profileSettings.Profiles.ToProfileConfigurations();
      var currentProfiles = _currentSetup.Profiles;

      try {
        // Uses the same selections that ApplyProfileConfiguration later acts on, so a change is
        // only detected when applying would actually do something.
        var hasChanges = configuredProfiles.SelectNewProfiles(currentProfiles).Any()
                         || configuredProfiles.SelectProfilesToBeUpdated(currentProfiles, configuringCollectiveIdentifier.CaFingerprint).Any()
                         || currentProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier).Any();
        var hasRemovedProfiles = currentProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).Any();

        if (hasChanges || hasRemovedProfiles) {
          // When applied directly, the work is queued and false is returned. Otherwise the
          // configuration is stored for approval, and true asks the caller to prompt the user,
          // unless Silent is set.
          if (applyProfilesDirectly) {
            ApplyProfileConfigurationAsync(configuredProfiles, configuringCollectiveIdentifier);
          } else {
            _currentSetup.StoreProfileConfiguration(configuringCollectiveIdentifier, profileSettings.Profiles);
            return !profileSettings.Silent;
          }
        } else {
          // With nothing to change, any stored pending configurations are discarded.
          _currentSetup.DeleteProfileConfigurations();
        }
      } catch (ArgumentException ae) {
        Log.Error("Failed to receive profile configuration: " + ae.Message);
      }

      return false;
    }

    private Task ApplyProfileConfigurationAsync(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier) {
      OnSetupWillBeUpdated?.Invoke();
      var task = new Task(() => { ApplyProfileConfiguration(configuredProfiles, configuringCollectiveIdentifier); });
      _taskProcessingQueue.Enqueue(task);
      return task;
    }

    private void ApplyProfileConfiguration(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier) {
      Log.Info("Applying profile configuration from collective");
      // The collective is recorded as controlling before the comparison, so later URL validation
      // refuses profiles it controls.
      _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives.AddIfNotPresent(configuringCollectiveIdentifier.CaFingerprint);

      var currentProfiles = _currentSetup.FetchAllProfiles().ToList();
      var updatedProfiles = new List<Profile>();
      var initializedProfiles = new List<ProfileConfiguration>();

      var newProfiles = configuredProfiles.SelectNewProfiles(currentProfiles);
      var updatedProfilesByAdministrator = configuredProfiles.SelectProfilesToBeUpdated(currentProfiles, configuringCollectiveIdentifier.CaFingerprint);
      var profilesAddedByUser = currentProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier);
      var removedProfiles = currentProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).ToList();

      initializedProfiles.AddRange(newProfiles);
      updatedProfiles.AddRange(updatedProfilesByAdministrator);

      // Each user-added profile is handled one of three ways. With no matching configured profile,
      // it is removed. With a match using the same identity provider name, ignoring case, it is
      // adopted as an update owned by the collective. With any other match, it is initialized
      // again from the configuration.
      foreach (var profile in profilesAddedByUser) {
        var configuredProfile = configuredProfiles.FirstOrDefault(configuredProfile => configuredProfile.IsSameProfileAs(profile));
        if (configuredProfile == null) {
          removedProfiles.Add(profile);
          continue;
        }

        if (profile.IdentityProvider.Name.Equals(configuredProfile.IdentityProviderName, StringComparison.InvariantCultureIgnoreCase)) {
          updatedProfiles.Add(new Profile(configuredProfile, profile.IdentityProvider, configuringCollectiveIdentifier.CaFingerprint));
        } else {
          initializedProfiles.Add(configuredProfile);
        }
      }

      // Each initialization contacts a controller. An exception here skips the removals, updates
      // and final Preload that follow.
      foreach (var profileConfiguration in initializedProfiles) {
        Log.Info("Initializing new " + profileConfiguration.ToLogString() + ".");
        InitializeAndStoreProfile(profileConfiguration, configuringCollectiveIdentifier.CaFingerprint);
      }

      foreach (var profile in removedProfiles) {
        Log.Info("Adding " + profile.ToLogString() + " to remove queue.");
        // Removals are queued rather than performed now. Because Process keeps dequeuing until the
        // queue is empty, they still run in the same tick.
        RemoveProfileAsync(profile);
      }

      foreach (var profile in updatedProfiles) {
        Log.Info("Updating " + profile.ToLogString() + ".");
        // A null CA certificate is passed for updates, because no controller was contacted for
        // them.
        _currentSetup.StoreProfile(profile, null);
      }

      _currentSetup.Preload();
      // The pending configurations have now been applied, so the stored copies are deleted.
      _currentSetup.GetAndDeleteProfileConfigurations();
    }

    private void InitializeAndStoreProfile(ProfileConfiguration profile, string configuringCollectiveIdentifier) {
      // Always null here, and the next fingerprint the controller returns is discarded, unlike in
      // CreateProfile.
      string? nextCaFingerprint = null;
      using (var controllerApi = _controllerLoginApiFactory()) {
        controllerApi.InitializeController(profile.ControllerUrl, profile.CaFingerprint, profile.IdentityProviderName, nextCaFingerprint, out var identityProvider, out var caCertificate, out _);
        _currentSetup.StoreProfile(new Profile(profile, identityProvider, configuringCollectiveIdentifier), caCertificate);
      }
    }

    public void SetProfileAsync(string profileId) {
      OnSetupWillBeUpdated?.Invoke();

      var task = new Task(() => {
        // Compared when the task runs, against the selection left by any earlier queued tasks.
        if (_currentSetup.SelectedProfile?.ExtractedId == profileId) {
          Log.Info("Ignoring profile change to the same profile.");
          return;
        }

        _currentSetup.SetProfile(profileId);
      });

      _taskProcessingQueue.Enqueue(task);
    }

    public void RefreshSelectedProfile() {
      // Nothing is queued when there is no selected profile or it has no Grouping.
      if (_currentSetup.SelectedProfile?.ExtractedId == null || _currentSetup.SelectedProfile.Grouping == null) return;

      OnSetupWillBeUpdated?.Invoke();

      var task = new Task(() => {
        // Checked again because an earlier queued task, such as a removal, may have cleared the
        // selection.
        if (_currentSetup.SelectedProfile == null) {
          throw new System.Data.NoNullAllowedException("SelectedProfile is null");
        }

        _currentSetup.SetProfile(_currentSetup.SelectedProfile.ExtractedId);
      });

      _taskProcessingQueue.Enqueue(task);
    }

    // Should we try to reconnect when a token has been renewed?
    public bool ShouldTryReconnectOnTokenRenewal() {
      // With no sessions the latest entry is the default, as after a reset, and the result is true.
      // With the latest UnavailableAt six minutes ago, waitMinutes is 6 and the result is true.
      var latestEntry = _currentSetup.GetSessionsForCurrentProfile().Select(s => s.UnavailableAt).DefaultIfEmpty().Max();
      var waitMinutes = (DateTimeOffset.Now - latestEntry).TotalMinutes;
      return waitMinutes > 5;
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup() {
      _currentSetup.ResetAllUnavailableAtForCurrentProfileGroup();
    }

    public void RemoveProfileAsync(Profile profile) {
      OnSetupWillBeUpdated?.Invoke();
      var task = new Task(() => { _currentSetup.RemoveProfile(profile); });
      _taskProcessingQueue.Enqueue(task);
    }

    /// <summary>
    /// Returns true only when the queue is empty and the setup reports Created. An idle headless
    /// client whose timer has not expired returns false straight away.
    /// </summary>
    public bool Process(Time currentTime) {
      if (!_taskProcessingQueue.IsEmpty) {
        // All queued tasks, including ones queued by running tasks, are drained in this tick. The
        // update event fires after each task that succeeded; a failed one is logged.
        while (_taskProcessingQueue.TryDequeue(out var task)) {
          task.RunSynchronously();
          if (task.IsFaulted) {
            Log.Error("Setup task failed: " + task.Exception?.GetBaseException().Message);
            continue;
          }
          OnSetupUpdated?.Invoke();
        }
      } else if (_settingsManager.IsService || _settingsManager.IsWeb) {
        if (!_headlessRetryTimer.HasTimedOut(currentTime)) {
          return false;
        }

        // The retrieval is only queued here; it runs on the next tick, because draining happens
        // only in the first branch.
        RetrieveSetupAsync();
      }

      // Loading is cleared once, after the queue first empties, followed by one more update
      // notification.
      if (_taskProcessingQueue.IsEmpty && _currentSetup.Loading) {
        _currentSetup.Loading = false;
        OnSetupUpdated?.Invoke();
      }

      return _taskProcessingQueue.IsEmpty && _currentSetup.Created;
    }

    /// <summary>
    /// Skipped while the setup is still loading.
    /// </summary>
    public void ReloadProfilesForWebAsync() {
      if (_currentSetup.Loading) {
        return;
      }

      // Tasks discarded here never run, so any already returned to callers never complete.
      _taskProcessingQueue.Clear();
      OnSetupWillBeUpdated?.Invoke();

      var task = new Task(() => {
        Log.Info("Reloading profiles.");
        // Blocks the processing thread until the reload finishes. The retrieval it then queues
        // runs in the same drain loop.
        _currentSetup.ReloadProfilesForWebAsync().Wait();
        RetrieveSetupAsync();
      });
      _taskProcessingQueue.Enqueue(task);
    }
  }
}
