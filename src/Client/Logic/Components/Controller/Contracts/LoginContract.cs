using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A sign-in request: the identity provider, this device, and the proof the provider uses
/// (password, SAML response, or the current time signed with the user's certificate).
/// </summary>
public class LoginContract
{
    [JsonPropertyName("providerName")] public string ProviderName { get; set; }
    [JsonPropertyName("providerType")] public string ProviderType { get; set; }
    [JsonPropertyName("device")] public DeviceInfo Device { get; set; }
    [JsonPropertyName("username")] public string Username { get; set; }
    [JsonPropertyName("password")] public string Password { get; set; }
    [JsonPropertyName("samlResponse")] public string SamlResponse { get; set; }
    [JsonPropertyName("signedData")] public SignedData SignedData { get; set; }
    [JsonPropertyName("onBoardingCookie")] public string OnBoardingCookie { get; set; }
    [JsonPropertyName("otp")] public OnBoardingOtp Otp { get; set; }
}
