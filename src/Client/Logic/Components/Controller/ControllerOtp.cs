using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerOtp
{
    /// <summary>
    /// The message for a rejected OTP answer: the user's answer was wrong (invalid input) or the
    /// check itself failed.
    /// </summary>
    public static string GetOtpErrorMessage(bool push, bool fido2, bool isInvalidInput)
    {
        if (!isInvalidInput)
        {
            return DisplayMessages.OtpFailed;
        }

        return push ? DisplayMessages.PushRejected : fido2 ? DisplayMessages.Fido2Rejected : DisplayMessages.InvalidOtp;
    }
}
