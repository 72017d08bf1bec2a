/*
 * JSON contract that lists unreachable sites as strings, with a version that is left out of
 * written JSON while it is zero.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class UnreachableSitesContract : IGatewayContract
{
    [JsonPropertyName("sites")] public IEnumerable<string> Sites { get; set; }
    [JsonPropertyName("version"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int Version { get; set; }
}
