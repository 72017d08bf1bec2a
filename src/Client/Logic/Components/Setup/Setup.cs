using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Setup {
  // The profiles as kept in profiles.json in the data folder, and the profile configurations from
  // collectives that wait for the user's approval (profile-configurations.json). The profiles in
  // use and the selection live in the SessionCollection, which this keeps in step with the files.
  public class Setup {
    public const string ProfilesFileName = "profiles.json";
    public const string ProfileConfigurationsFileName = "profile-configurations.json";

    private readonly string _profilesPath;
    private readonly string _profileConfigurationsPath;
    private readonly SessionCollection _sessionCollection;
    private readonly ISecureStorage _secureStorage;
    private readonly object _lock = new object();

    public Setup(string dataFolder, SessionCollection sessionCollection, ISecureStorage secureStorage) {
      _profilesPath = Path.Combine(dataFolder, ProfilesFileName);
      _profileConfigurationsPath = Path.Combine(dataFolder, ProfileConfigurationsFileName);
      _sessionCollection = sessionCollection;
      _secureStorage = secureStorage;
    }

    // True until the first setup work has been done, and again while profiles are reloaded.
    public bool Loading { get; set; } = true;

    public string? ErrorMessage { get; set; }

    // A profile is selected, so a session can be made.
    public bool Created => SelectedProfile != null;

    public List<Profile> Profiles => _sessionCollection.Profiles;

    public Profile? SelectedProfile => _sessionCollection.SelectedProfile;

    // The profiles as stored, read anew.
    public IList<Profile> FetchAllProfiles() {
      lock (_lock) {
        return JsonFile.Read<List<Profile>>(_profilesPath);
      }
    }

    public Profile? FindProfile(Uri controllerUrl, string identityProviderName) {
      return Profiles.Find(profile => profile.ControllerUrl.Url.Authority.Equals(controllerUrl.Authority, StringComparison.OrdinalIgnoreCase) &&
                                      string.Equals(profile.IdentityProvider?.Name, identityProviderName, StringComparison.OrdinalIgnoreCase));
    }

    // Loads the stored profiles into the session collection. A session keeps its profile while
    // the stored profile is alike; the session of a removed or changed profile is queued for
    // removal.
    public void Preload() {
      var stored = FetchAllProfiles();
      var sessionProfiles = _sessionCollection.SessionLogics.Select(session => session.Profile).ToList();
      var profiles = stored
        .Select(profile => sessionProfiles.Find(sessionProfile => IsAlike(sessionProfile, profile)) ?? profile)
        .ToList();

      foreach (var session in _sessionCollection.SessionLogics.Where(session => !profiles.Contains(session.Profile))) {
        Log.Info("Queuing removal of the session for " + session.Profile.ToLogString() + ".");
        _sessionCollection.QueueSessionRemoval(session);
      }

      _sessionCollection.Profiles = profiles;
      if (SelectedProfile != null) {
        _sessionCollection.SelectedProfile = profiles.Find(profile => profile.ExtractedId == SelectedProfile.ExtractedId);
      }
    }

    public void SetProfile(string profileId) {
      var profile = Profiles.Find(p => p.ExtractedId == profileId);
      if (profile == null) {
        Log.Warn($"No profile with id '{profileId}'.");
        return;
      }

      SetProfile(profile);
    }

    public void SetProfile(Profile profile) {
      Log.Info("Selecting " + profile.ToLogString() + ".");
      _sessionCollection.QueueSessionSelection(profile);
    }

    // Brings a profile that was just stored into use.
    public void SynchronizeProfile(Profile profile) {
      Log.Debug("Synchronizing " + profile.ToLogString() + ".");
      Preload();
    }

    // Adds the profile, or replaces the stored one with the same id. The controller's CA
    // certificate, when it was just fetched and verified, is trusted for the controller from now
    // on, so the session's sign-in finds it in the secure storage.
    public void StoreProfile(Profile profile, string? caCertificate) {
      if (!string.IsNullOrEmpty(caCertificate)) {
        _secureStorage.StoreCaCertificate(profile.ControllerUrl.Url.Authority, caCertificate);
      }
      lock (_lock) {
        var profiles = JsonFile.Read<List<Profile>>(_profilesPath);
        var index = profiles.FindIndex(p => p.ExtractedId == profile.ExtractedId);
        if (index >= 0) {
          profiles[index] = profile;
        } else {
          profiles.Add(profile);
        }
        JsonFile.Write(_profilesPath, profiles);
      }
    }

    public void RemoveProfile(Profile profile) {
      Log.Info("Removing " + profile.ToLogString() + ".");
      lock (_lock) {
        var profiles = JsonFile.Read<List<Profile>>(_profilesPath);
        profiles.RemoveAll(p => p.ExtractedId == profile.ExtractedId);
        JsonFile.Write(_profilesPath, profiles);
      }
      Preload();
    }

    // The collective's CA certificate was replaced: profiles trusting or configured by the old CA
    // now name the new one.
    public void MigrateProfilesCaFingerprints(string caFingerprint, string newCaFingerprint) {
      UpdateProfiles(profile => {
        var changed = false;
        if (string.Equals(profile.CaFingerprint, caFingerprint, StringComparison.OrdinalIgnoreCase)) {
          profile.CaFingerprint = newCaFingerprint;
          changed = true;
        }
        if (string.Equals(profile.ConfiguringCollective, caFingerprint, StringComparison.OrdinalIgnoreCase)) {
          profile.ConfiguringCollective = newCaFingerprint;
          changed = true;
        }
        return changed;
      });
    }

    // The collective no longer manages profiles; its profiles become the user's.
    public void RemoveConfiguringCollectiveForCaFingerprint(string caFingerprint) {
      UpdateProfiles(profile => {
        if (!string.Equals(profile.ConfiguringCollective, caFingerprint, StringComparison.OrdinalIgnoreCase)) {
          return false;
        }
        profile.ConfiguringCollective = null;
        return true;
      });
    }

    // Forgets "remember me" of the current session's identity provider.
    public void ClearRememberMe() {
      var profile = _sessionCollection.CurrentSessionLogic?.Profile;
      if (profile?.IdentityProvider is IRememberMe { RememberMe: true } rememberMe) {
        rememberMe.RememberMe = false;
        StoreProfile(profile, null);
      }
    }

    // The sessions of the current profile's group.
    public IEnumerable<ISessionLogic> GetSessionsForCurrentProfile() {
      var profile = _sessionCollection.CurrentSessionLogic?.Profile ?? SelectedProfile;
      return profile != null && _sessionCollection.TryGetSessionLogics(profile, out var sessionLogics)
        ? sessionLogics
        : Enumerable.Empty<ISessionLogic>();
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup() {
      foreach (var session in GetSessionsForCurrentProfile()) {
        session.UnavailableAt = default;
      }
    }

    // Keeps a collective's profile configuration until the user approves it; it replaces an
    // earlier one of the same collective.
    public void StoreProfileConfiguration(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<ProfileContract> profiles) {
      UpdateProfileConfigurations(configurations => {
        configurations.RemoveAll(c => c.Identifier.CaFingerprint == configuringCollectiveIdentifier.CaFingerprint);
        configurations.Add(new StoredProfileConfiguration {
          Identifier = configuringCollectiveIdentifier,
          Profiles = profiles
        });
      });
    }

    public void AcceptUserApproval() {
      Log.Info("The user approved the profile configurations.");
      UpdateProfileConfigurations(configurations => configurations.ForEach(c => c.Approved = true));
    }

    // Returns the approved profile configurations and forgets them.
    public List<(ConfiguringCollectiveIdentifier, List<ProfileContract>)> GetAndDeleteProfileConfigurations() {
      var approved = new List<(ConfiguringCollectiveIdentifier, List<ProfileContract>)>();
      UpdateProfileConfigurations(configurations => {
        approved.AddRange(configurations.Where(c => c.Approved).Select(c => (c.Identifier, c.Profiles)));
        configurations.RemoveAll(c => c.Approved);
      });
      return approved;
    }

    public void DeleteProfileConfigurations() {
      UpdateProfileConfigurations(configurations => configurations.Clear());
    }

    public Task ReloadProfilesForWebAsync() {
      Loading = true;
      Preload();
      return Task.CompletedTask;
    }

    // Applies the change to the stored profiles and to the profiles in use.
    private void UpdateProfiles(Func<Profile, bool> change) {
      lock (_lock) {
        var profiles = JsonFile.Read<List<Profile>>(_profilesPath);
        if (profiles.Select(change).ToList().Any(changed => changed)) {
          JsonFile.Write(_profilesPath, profiles);
        }
      }
      foreach (var profile in Profiles.Concat(_sessionCollection.SessionLogics.Select(session => session.Profile)).Distinct()) {
        change(profile);
      }
    }

    private void UpdateProfileConfigurations(Action<List<StoredProfileConfiguration>> change) {
      lock (_lock) {
        var configurations = JsonFile.Read<List<StoredProfileConfiguration>>(_profileConfigurationsPath);
        change(configurations);
        JsonFile.Write(_profileConfigurationsPath, configurations);
      }
    }

    private static bool IsAlike(Profile profile, Profile other) {
      return profile.ExtractedId == other.ExtractedId &&
             profile.Name == other.Name &&
             profile.ControllerUrl.Url == other.ControllerUrl.Url &&
             profile.CaFingerprint == other.CaFingerprint &&
             profile.ConfiguringCollective == other.ConfiguringCollective &&
             profile.Grouping?.Name == other.Grouping?.Name &&
             profile.Grouping?.Weight == other.Grouping?.Weight &&
             profile.IdentityProvider?.GetType() == other.IdentityProvider?.GetType();
    }

    private class StoredProfileConfiguration {
      [JsonPropertyName("collective")]
      public ConfiguringCollectiveIdentifier Identifier { get; set; } = null!;

      [JsonPropertyName("profiles")]
      public List<ProfileContract> Profiles { get; set; } = new List<ProfileContract>();

      [JsonPropertyName("approved")]
      public bool Approved { get; set; }
    }
  }
}
