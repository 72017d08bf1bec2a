namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Where a login handler leaves the sign-in: Login waits for the user, NeedsProcessing has input to
/// check, LoggingIn has all tokens, OnBoardingOtp needs the on-boarding OTP step, Setup ended
/// without a result (the handler was disposed).
/// </summary>
public enum LoginState
{
    Setup,
    Login,
    NeedsProcessing,
    LoggingIn,
    OnBoardingOtp
}
