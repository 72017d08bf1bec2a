using System;
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A profile as a collective's profile configuration describes it, before its controller was
/// asked for the identity provider.
/// </summary>
public class ProfileConfiguration
{
    public string Name { get; init; }

    public ControllerUrl ControllerUrl { get; init; }

    public string CaFingerprint { get; init; }

    public string IdentityProviderName { get; init; }

    public ProfileGrouping Grouping { get; init; }

    /// <summary>
    /// Whether the profile is for the same controller (the identity provider may differ).
    /// </summary>
    public bool IsSameProfileAs(Profile profile) =>
        string.Equals(ControllerUrl.Url.Authority, profile.ControllerUrl?.Url.Authority, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the profile is for the same controller and identity provider.
    /// </summary>
    public bool Matches(Profile profile) =>
        IsSameProfileAs(profile) &&
        string.Equals(IdentityProviderName, profile.IdentityProvider?.Name, StringComparison.OrdinalIgnoreCase);

    public string ToLogString() => $"profile configuration '{Name}' ({ControllerUrl.Url.Authority}-{IdentityProviderName})";
}
