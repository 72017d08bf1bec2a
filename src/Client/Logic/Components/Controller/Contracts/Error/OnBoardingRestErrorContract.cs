using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// The body of a 412 answer to a sign-in: on-boarding this device needs a one-time password
/// (OtpRequired, with the text to show) or failed (Message).
/// </summary>
public class OnBoardingRestErrorContract : RestErrorContract
{
    [JsonPropertyName("otpRequired")] public bool OtpRequired { get; set; }
    [JsonPropertyName("otpMessage")] public string OtpMessage { get; set; }
    [JsonPropertyName("username")] public string Username { get; set; }
}
