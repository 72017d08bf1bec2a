namespace Shared.Client.Spa;

/// <summary>
/// The single packet authorization key of a site; both are null when the site uses none.
/// </summary>
public class SpaConfig
{
    public string Name { get; set; }
    public string Key { get; set; }
}
