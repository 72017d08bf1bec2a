using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The second sign-in step when the controller asks for an on-boarding OTP. Seed tells the UI what
/// to show; it answers with Otp, or with Push or Fido2 set. Submitting with links and goToLogin
/// returns to the first step.
/// </summary>
public class OtpLoginAction : OnboardingLoginAction
{
    public IOtpSeed Seed { get; set; }
    public string Otp { get; set; }
    public bool Push { get; set; }
    public bool Fido2 { get; set; }
    public bool Fido2PinRequired { get; set; }
}
