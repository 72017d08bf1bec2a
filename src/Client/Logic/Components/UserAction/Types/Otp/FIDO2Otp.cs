namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A FIDO2 challenge to sign with a security key, or to register one when IsRegistrationFlow.
/// </summary>
public class FIDO2Otp : IOtpSeed
{
    public FIDO2Otp(string challenge, bool isRegistrationFlow)
    {
        Challenge = challenge;
        IsRegistrationFlow = isRegistrationFlow;
    }

    public string Challenge { get; }
    public bool IsRegistrationFlow { get; }
}
