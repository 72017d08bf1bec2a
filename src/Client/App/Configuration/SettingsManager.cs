/*
 * Holds the settings in memory, loaded once from one JSON file, and rewrites the whole file under
 * a lock after each change made through a setter or method. Getters read the in-memory values
 * without taking the lock. IsService and IsWeb are fixed at construction and never go into the
 * file. Wipe deletes the file and restores the defaults without writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Configuration;

/// <summary>
/// Keeps the settings in settings.json in the data folder; every change is written at once.
/// </summary>
public class SettingsManager : ISettingsManager
{
    public const string FileName = "settings.json";

    private readonly object _lock = new();
    private readonly string _path;
    private Settings _settings;

    public SettingsManager(string dataFolder, bool isService, bool isWeb)
    {
        _path = Path.Combine(dataFolder, FileName);
        IsService = isService;
        IsWeb = isWeb;
        _settings = JsonFile.Read<Settings>(_path);
    }

    public bool IsService { get; }

    public bool IsWeb { get; }

    public string Profile
    {
        get => _settings.Profile;
        set => Update(s => s.Profile = value);
    }

    public bool AutoStart
    {
        get => _settings.AutoStart;
        set => Update(s => s.AutoStart = value);
    }

    public bool AutoSaml
    {
        get => _settings.AutoSaml;
        set => Update(s => s.AutoSaml = value);
    }

    public bool PinCaching
    {
        get => _settings.PinCaching;
        set => Update(s => s.PinCaching = value);
    }

    public bool NoIntroMessage
    {
        get => _settings.NoIntroMessage;
        set => Update(s => s.NoIntroMessage = value);
    }

    /// <summary>
    /// Parsed on every read; a missing value, or one that is not an absolute URI, gives null.
    /// </summary>
    public Uri ControllerUrl =>
        Uri.TryCreate(_settings.ControllerUrl, UriKind.Absolute, out var url) ? url : null;

    /// <summary>
    /// Returns the stored list itself, so changes made through it reach the file only with the next
    /// write.
    /// </summary>
    public List<string> DefaultProfiles => _settings.DefaultProfiles;

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _settings.ProfilesControlledByAdminCollectives;
        // Copies the given values into a new list; null stores an empty list.
        set => Update(s => s.ProfilesControlledByAdminCollectives = new List<string>(value ?? []));
    }

    /// <summary>
    /// There is no setter here, so the values change only when the file is read at construction or
    /// reset by Wipe.
    /// </summary>
    public TimeoutSettings TimeoutSettings => _settings.TimeoutSettings;

    public UiControllerSettingsContract UiControllerSettings
    {
        get => _settings.UiControllerSettings;
        set => Update(s => s.UiControllerSettings = value);
    }

    public IReadOnlyDictionary<string, string> ConfirmedMessagesOfTheDay => _settings.ConfirmedMessagesOfTheDay;

    public void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message)
    {
        // A null collective is stored under the empty key, and a second confirmation for the same
        // collective replaces the first.
        Update(s => s.ConfirmedMessagesOfTheDay[collective ?? ""] = message);
    }

    public void Wipe()
    {
        lock (_lock)
        {
            File.Delete(_path);
            _settings = new Settings();
        }
    }

    private void Update(Action<Settings> change)
    {
        lock (_lock)
        {
            change(_settings);
            // Unlike the secure storage file, this one is written without owner-only access.
            JsonFile.Write(_path, _settings);
        }
    }

    /// <summary>
    /// A newly created Settings has empty lists and maps, new timeout settings and every flag
    /// false.
    /// </summary>
    private class Settings
    {
        [JsonPropertyName("profile")]
        public string Profile { get; set; }

        [JsonPropertyName("autoStart")]
        public bool AutoStart { get; set; }

        [JsonPropertyName("autoSaml")]
        public bool AutoSaml { get; set; }

        [JsonPropertyName("pinCaching")]
        public bool PinCaching { get; set; }

        [JsonPropertyName("noIntroMessage")]
        public bool NoIntroMessage { get; set; }

        [JsonPropertyName("controllerUrl")]
        public string ControllerUrl { get; set; }

        [JsonPropertyName("defaultProfiles")]
        public List<string> DefaultProfiles { get; set; } = new();

        [JsonPropertyName("profilesControlledByAdminCollectives")]
        public List<string> ProfilesControlledByAdminCollectives { get; set; } = new();

        [JsonPropertyName("timeouts")]
        public TimeoutSettings TimeoutSettings { get; set; } = new();

        [JsonPropertyName("uiControllerSettings")]
        public UiControllerSettingsContract UiControllerSettings { get; set; }

        [JsonPropertyName("confirmedMessagesOfTheDay")]
        public Dictionary<string, string> ConfirmedMessagesOfTheDay { get; set; } = new();
    }
}
