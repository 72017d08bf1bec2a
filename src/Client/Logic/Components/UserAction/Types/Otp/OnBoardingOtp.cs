using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The OTP part of an on-boarding login request; State carries a RADIUS challenge state.
/// </summary>
public class OnBoardingOtp
{
    [JsonPropertyName("otp")] public string Otp { get; set; }
    [JsonPropertyName("state")] public string State { get; set; }
}
