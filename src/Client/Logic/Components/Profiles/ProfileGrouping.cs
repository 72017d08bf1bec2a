using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A profile's place in a profile group: the profiles of a group reach the same sites through
/// different controllers. A higher weight is chosen more often; weight 0 is the fallback, used
/// only when no other profile of the group is available.
/// </summary>
public class ProfileGrouping
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("weight")]
    public int Weight { get; set; }
}
