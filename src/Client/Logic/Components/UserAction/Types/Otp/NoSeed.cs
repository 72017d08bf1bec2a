namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The user already has an OTP seed; only a code is asked for.
/// </summary>
public class NoSeed : IOtpSeed
{
    public NoSeed(string inputType)
    {
        InputType = inputType;
    }

    public string InputType { get; }
}
