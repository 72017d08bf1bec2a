using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// The tokens a request carries: in the controller's bearer header and in the gateway's login and
/// update-tokens calls. Tokens that are null are left out.
/// </summary>
public class AuthTokenContract : IGatewayContract
{
    [JsonPropertyName("ClaimsToken"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ClaimsToken { get; set; }

    [JsonPropertyName("UntrustedClaimsToken"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string UntrustedClaimsToken { get; set; }

    [JsonPropertyName("EntitlementToken"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string EntitlementToken { get; set; }

    [JsonPropertyName("version"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Version { get; set; }
}
