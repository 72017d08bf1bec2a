namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A seed whose answer may take a while on the controller's side (a RADIUS server or a push to a
/// phone); Timeout is the extra time in seconds the request is given.
/// </summary>
public abstract class OtpSeedWithTimeout : IOtpSeed
{
    protected OtpSeedWithTimeout(int timeout)
    {
        Timeout = timeout;
    }

    public int Timeout { get; }
}
