using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A gateway's OTP remedy answered.
/// </summary>
public class OtpContract
{
    [JsonPropertyName("claimSuffix")] public string ClaimSuffix { get; set; }
    [JsonPropertyName("providerId")] public Guid ProviderId { get; set; }
    [JsonPropertyName("otp")] public string Otp { get; set; }
}

/// <summary>
/// An OTP that answers a RADIUS challenge, with the challenge's state.
/// </summary>
public class RadiusOtpContract : OtpContract
{
    [JsonPropertyName("state")] public string State { get; set; }
}
