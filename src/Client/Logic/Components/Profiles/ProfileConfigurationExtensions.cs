using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Compares a collective's profile configuration with the profiles the client has.
/// </summary>
public static class ProfileConfigurationExtensions
{
    public static List<ProfileConfiguration> ToProfileConfigurations(this IEnumerable<ProfileContract> profiles) =>
        (profiles ?? []).Select(profile => new ProfileConfiguration
        {
            Name = profile.Name,
            ControllerUrl = new ControllerUrl(new Uri(profile.Url), null),
            CaFingerprint = profile.CaFingerprint,
            IdentityProviderName = profile.IdentityProviderName,
            Grouping = profile.Group == null ? null : new ProfileGrouping { Name = profile.Group, Weight = profile.Weight }
        }).ToList();

    /// <summary>
    /// The configured profiles the client has no profile for. A controller for which the user
    /// added a profile is left to the caller, which adopts or replaces that profile.
    /// </summary>
    public static IEnumerable<ProfileConfiguration> SelectNewProfiles(this List<ProfileConfiguration> configuredProfiles,
        IEnumerable<Profile> currentProfiles)
    {
        var profiles = currentProfiles.ToList();
        return configuredProfiles.Where(configured =>
            !profiles.Any(configured.Matches) &&
            !profiles.Any(profile => string.IsNullOrEmpty(profile.ConfiguringCollective) && configured.IsSameProfileAs(profile)));
    }

    /// <summary>
    /// The collective's profiles whose configuration has changed, as the updated profiles.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesToBeUpdated(this List<ProfileConfiguration> configuredProfiles,
        IEnumerable<Profile> currentProfiles, string caFingerprint)
    {
        foreach (var profile in currentProfiles.Where(profile => IsConfiguredBy(profile, caFingerprint)))
        {
            var configured = configuredProfiles.FirstOrDefault(configuration => configuration.Matches(profile));
            if (configured != null && !IsUpToDate(profile, configured))
            {
                yield return new Profile(configured, profile.IdentityProvider, caFingerprint);
            }
        }
    }

    /// <summary>
    /// The profiles the user added for the collective's controller.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesAddedByUser(this IEnumerable<Profile> currentProfiles,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier) =>
        currentProfiles.Where(profile => string.IsNullOrEmpty(profile.ConfiguringCollective) &&
            (Same(profile.CaFingerprint, configuringCollectiveIdentifier.CaFingerprint) ||
             Same(profile.ControllerUrl?.Url.Host, configuringCollectiveIdentifier.Host)));

    /// <summary>
    /// The collective's profiles that its configuration no longer lists.
    /// </summary>
    public static IEnumerable<Profile> SelectRemovedProfiles(this IEnumerable<Profile> currentProfiles,
        List<ProfileConfiguration> configuredProfiles, string caFingerprint) =>
        currentProfiles.Where(profile => IsConfiguredBy(profile, caFingerprint) && !configuredProfiles.Any(configured => configured.Matches(profile)));

    private static bool IsConfiguredBy(Profile profile, string caFingerprint) => Same(profile.ConfiguringCollective, caFingerprint);

    private static bool IsUpToDate(Profile profile, ProfileConfiguration configured) =>
        profile.Name == configured.Name &&
        profile.ControllerUrl.Url == configured.ControllerUrl.Url &&
        Same(profile.CaFingerprint, configured.CaFingerprint) &&
        profile.Grouping?.Name == configured.Grouping?.Name &&
        profile.Grouping?.Weight == configured.Grouping?.Weight;

    private static bool Same(string left, string right) =>
        !string.IsNullOrEmpty(left) && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
