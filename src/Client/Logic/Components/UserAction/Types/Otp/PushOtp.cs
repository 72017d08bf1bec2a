namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The second factor is a push the user accepts on another device; with SendPassword the user's
/// password is sent in place of a code.
/// </summary>
public class PushOtp : OtpSeedWithTimeout
{
    public PushOtp(bool sendPassword, int timeout) : base(timeout)
    {
        SendPassword = sendPassword;
    }

    public bool SendPassword { get; }
}
