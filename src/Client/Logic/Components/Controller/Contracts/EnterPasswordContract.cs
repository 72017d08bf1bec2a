using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A gateway's enter-password remedy answered: one of password, SAML response, ID token or signed
/// data proves the user again for the claim with ClaimSuffix.
/// </summary>
public class EnterPasswordContract
{
    [JsonPropertyName("claimSuffix")] public string ClaimSuffix { get; set; }
    [JsonPropertyName("providerId")] public string ProviderId { get; set; }
    [JsonPropertyName("password")] public string Password { get; set; }
    [JsonPropertyName("samlResponse")] public string SamlResponse { get; set; }
    [JsonPropertyName("idToken")] public string IdToken { get; set; }
    [JsonPropertyName("signedData")] public SignedData SignedData { get; set; }
}
