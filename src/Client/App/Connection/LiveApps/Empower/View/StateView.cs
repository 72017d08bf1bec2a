/*
 * Builds a snapshot of the client state for the UI and turns it, or any other object, into a
 * JsonNode. Create copies each value from the StatusProvider and its setup at the moment of the
 * call, so a fresh view is needed after every change. ToJson serializes with options whose
 * resolver strips delegates, disposables and secret-named properties from every type it meets.
 * That includes the pending actions and session details held as object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Utility.Json;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// The whole state as the UI reads it after every change, taken from the status provider.
/// </summary>
public class StateView
{
    [JsonPropertyName("connectionStatus")] public ConnectionStatus ConnectionStatus { get; init; }
    [JsonPropertyName("suspended")] public bool Suspended { get; init; }
    [JsonPropertyName("loading")] public bool Loading { get; init; }
    [JsonPropertyName("setupError")] public string SetupError { get; init; }
    [JsonPropertyName("profiles")] public List<ProfileView> Profiles { get; init; }
    /// <summary>
    /// The ExtractedId of the selected profile, or null when the setup has none selected.
    /// </summary>
    [JsonPropertyName("selectedProfile")] public string SelectedProfile { get; init; }
    [JsonPropertyName("profileSelectionOngoing")] public bool ProfileSelectionOngoing { get; init; }
    [JsonPropertyName("sessionFallback")] public bool SessionFallback { get; init; }
    [JsonPropertyName("collectiveFailoverJustCompleted")] public bool CollectiveFailoverJustCompleted { get; init; }
    [JsonPropertyName("currentCollective")] public string CurrentCollective { get; init; }
    [JsonPropertyName("profilesControlledByAdminCollectives")] public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; init; }
    [JsonPropertyName("helpUrl")] public string HelpUrl { get; init; }
    [JsonPropertyName("clientSettings")] public UiControllerSettingsContract ClientSettings { get; init; }
    [JsonPropertyName("appSettings")] public AppSettings AppSettings { get; init; }
    [JsonPropertyName("hasPendingVersionUpdate")] public bool HasPendingVersionUpdate { get; init; }
    /// <summary>
    /// Typed as object, so it is written by its runtime type and the property filter reaches its
    /// members.
    /// </summary>
    [JsonPropertyName("sessionDetails")] public object SessionDetails { get; init; }
    [JsonPropertyName("appShortcuts")] public List<AppShortcut> AppShortcuts { get; init; }

    /// <summary>
    /// Each pending action with the fields of its own type (its Type says which).
    /// </summary>
    [JsonPropertyName("pendingActions")] public List<object> PendingActions { get; init; }

    public static StateView Create(StatusProvider statusProvider)
    {
        // Read once: loading, error, profiles and the selection all come from this same setup
        // object.
        var setup = statusProvider.AppSettings.Setup;
        // Pending actions are cast to object so each is serialized by its own runtime type rather
        // than by the declared action type.
        return new StateView
        {
            ConnectionStatus = statusProvider.ConnectionStatus,
            Suspended = statusProvider.Suspended,
            Loading = setup.Loading,
            SetupError = setup.ErrorMessage,
            Profiles = setup.Profiles.Select(ProfileView.From).ToList(),
            SelectedProfile = setup.SelectedProfile?.ExtractedId,
            ProfileSelectionOngoing = statusProvider.ProfileSelectionOngoing,
            SessionFallback = statusProvider.IsSessionFallback(),
            CollectiveFailoverJustCompleted = statusProvider.CollectiveFailoverJustCompleted,
            CurrentCollective = statusProvider.CurrentCollective,
            ProfilesControlledByAdminCollectives = statusProvider.ProfilesControlledByAdminCollectives,
            HelpUrl = statusProvider.HelpUrl,
            ClientSettings = UiControllerSettingsContract.FromControllerSettings(statusProvider.ClientSettings),
            AppSettings = statusProvider.AppSettings,
            HasPendingVersionUpdate = statusProvider.HasPendingVersionUpdate,
            SessionDetails = statusProvider.SessionDetailsHandler.SessionDetails,
            AppShortcuts = statusProvider.AppShortcutStore.Shortcuts,
            PendingActions = statusProvider.GetPendingConsumerActions().Cast<object>().ToList()
        };
    }

    /// <summary>
    /// Secrets the user typed (passwords, PINs, codes), handlers and disposable resources stay out
    /// of what goes to the UI.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(Serializer.DefaultJson)
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { LeaveOutUnsendable } }
    };

    /// <summary>
    /// Matched against the JSON property name, ignoring case. A property named "Password" or "PIN"
    /// is removed, but "pinCode" is kept, because only whole names match.
    /// </summary>
    private static readonly string[] SecretNames = { "password", "pin", "otp" };

    /// <summary>
    /// Called once for each type the resolver builds metadata for, so the filter applies to nested
    /// objects as well as to the view itself.
    /// </summary>
    private static void LeaveOutUnsendable(JsonTypeInfo typeInfo)
    {
        // Walks backwards so that RemoveAt does not shift the indices still to be visited.
        for (var i = typeInfo.Properties.Count - 1; i >= 0; i--)
        {
            var property = typeInfo.Properties[i];
            // The test uses the declared property type. It catches properties typed as a delegate
            // or IDisposable, or as a type deriving from them.
            if (typeof(Delegate).IsAssignableFrom(property.PropertyType) ||
                typeof(IDisposable).IsAssignableFrom(property.PropertyType) ||
                SecretNames.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
            {
                typeInfo.Properties.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Serializes by runtime type so derived members are included. A null value goes through as
    /// object and yields a null node. The IgnoreCycles handler writes null for a reference back to
    /// an object that is already being written.
    /// </summary>
    public static JsonNode ToJson(object value) => JsonSerializer.SerializeToNode(value, value?.GetType() ?? typeof(object), Options);
}

public class ProfileView
{
    [JsonPropertyName("id")] public string Id { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; }
    [JsonPropertyName("controllerUrl")] public string ControllerUrl { get; init; }
    [JsonPropertyName("identityProvider")] public string IdentityProvider { get; init; }
    [JsonPropertyName("group")] public string Group { get; init; }

    /// <summary>
    /// Added by a collective's profile configuration rather than by the user.
    /// </summary>
    [JsonPropertyName("controlledByAdmin")] public bool ControlledByAdmin { get; init; }

    /// <summary>
    /// The null-conditional chains keep a profile without controller URL, identity provider or
    /// grouping from throwing; those fields are then null. ControlledByAdmin is true exactly when
    /// ConfiguringCollective is set.
    /// </summary>
    public static ProfileView From(Profile profile) => new()
    {
        Id = profile.ExtractedId,
        Name = profile.Name,
        ControllerUrl = profile.ControllerUrl?.Url?.ToString(),
        IdentityProvider = profile.IdentityProvider?.Name,
        Group = profile.Grouping?.Name,
        ControlledByAdmin = profile.ConfiguringCollective != null
    };
}
