/*
 * JSON request body that starts OTP setup for one provider, carrying the user's password.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OtpInitializeRequestContract
{
    [JsonPropertyName("providerId")] public string ProviderId { get; set; }
    [JsonPropertyName("userPassword")] public string UserPassword { get; set; }
}
