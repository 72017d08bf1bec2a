using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The status of every deployed site as the VPN driver reports it, keyed by site name.
/// </summary>
public class Sites
{
    public Sites() : this(new Dictionary<string, SiteStatus>())
    {
    }

    public Sites(Dictionary<string, SiteStatus> statuses) => Statuses = statuses ?? new Dictionary<string, SiteStatus>();

    [JsonPropertyName("statuses")]
    public Dictionary<string, SiteStatus> Statuses { get; }
}
