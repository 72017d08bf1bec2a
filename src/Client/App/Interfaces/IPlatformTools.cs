namespace Shared.Client.App.Interfaces;

/// <summary>
/// What the client needs from the machine it runs on.
/// </summary>
public interface IPlatformTools
{
    /// <summary>
    /// Set while the platform has paused the client.
    /// </summary>
    bool Pause { get; set; }

    /// <summary>
    /// False while the client is paused; the connected logics then do nothing.
    /// </summary>
    bool ShouldIBeRunning { get; }

    /// <summary>
    /// Seconds since the user last gave input on this machine.
    /// </summary>
    int UserIdleSeconds { get; }

    void ClearCookies();
}
