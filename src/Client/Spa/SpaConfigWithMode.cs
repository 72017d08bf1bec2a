namespace Shared.Client.Spa;

/// <summary>
/// A site's single packet authorization key with the mode it is sent in.
/// </summary>
public class SpaConfigWithMode : SpaConfig
{
    public string Mode { get; set; }
}
