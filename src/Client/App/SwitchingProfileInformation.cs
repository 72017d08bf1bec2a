using System;

namespace Shared.Client.App;

public enum ProfileSwitching
{
    None,
    Switching,
    Done
}

/// <summary>
/// The state of the last profile switch and when it was reached.
/// </summary>
public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; set; }

    public DateTimeOffset Timestamp { get; set; }
}
