/*
 * JSON shapes for the entitlements of one site, each entitlement with an id, a name and policy
 * names, plus a one-line summary for logs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The entitlements one site's entitlement token grants.
/// </summary>
public class SiteEntitlements
{
    [JsonPropertyName("siteId")] public string SiteId { get; set; }
    [JsonPropertyName("siteName")] public string SiteName { get; set; }
    [JsonPropertyName("entitlements")] public List<EntitlementContract> Entitlements { get; set; } = new();

    public string ToEntitlementLogString() =>
        $"Site '{SiteName}': {Entitlements.Count} entitlement(s) [{string.Join(", ", Entitlements.Select(entitlement => entitlement.Name))}]";
}

public class EntitlementContract
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; }
    [JsonPropertyName("policyNames")] public List<string> PolicyNames { get; set; } = new();
}
