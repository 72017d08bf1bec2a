using System;
using System.Collections.Generic;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The client's stored settings.
/// </summary>
public interface ISettingsManager
{
    bool IsService { get; }

    bool IsWeb { get; }

    /// <summary>
    /// The id (Profile.ExtractedId) of the last selected profile.
    /// </summary>
    string Profile { get; set; }

    bool AutoStart { get; set; }

    bool AutoSaml { get; set; }

    bool PinCaching { get; set; }

    bool NoIntroMessage { get; set; }

    /// <summary>
    /// A controller URL given by the administrator; a profile is made from it when none exists.
    /// </summary>
    Uri ControllerUrl { get; }

    /// <summary>
    /// Profile URLs given by the administrator; profiles are made from them when none exists.
    /// </summary>
    List<string> DefaultProfiles { get; }

    /// <summary>
    /// CA fingerprints of the collectives whose profile configuration controls the profiles.
    /// </summary>
    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

    TimeoutSettings TimeoutSettings { get; }

    UiControllerSettingsContract UiControllerSettings { get; set; }

    /// <summary>
    /// The last message of the day the user confirmed, by controller host.
    /// </summary>
    IReadOnlyDictionary<string, string> ConfirmedMessagesOfTheDay { get; }

    void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message);

    void Wipe();
}
