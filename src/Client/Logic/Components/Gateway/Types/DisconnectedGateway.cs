/*
 * Carries a site id and gateway id, plus a fixed config id, as a JSON object; JsonInclude is
 * needed because System.Text.Json skips fields by default.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

public class DisconnectedGateway(string siteId, string gatewayId)
{
    [JsonPropertyName("id"), JsonInclude]
    public readonly string ConfigId = "staticid";

    [JsonPropertyName("site-id"), JsonInclude]
    public readonly string SiteId = siteId;

    [JsonPropertyName("gw-id"), JsonInclude]
    public readonly string GatewayId = gatewayId;
}
