namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// A site as the session shows it: its name, tunnel status and what its entitlement token says.
/// </summary>
public class SiteDetails
{
    public SiteDetails(string name, string status)
    {
        Name = name;
        Status = status;
    }

    public string Name { get; }
    public string Status { get; }
    public string Description { get; set; }
    public int EntitlementCount { get; set; }
}
