namespace Shared.Client.Logic.Components.AutoUpdate.Types;

/// <summary>
/// Where a client update stands, as sent to the session when it changes.
/// </summary>
public class UpdateClientResult
{
    public UpdateClientState State { get; set; }

    public string UpdateLink { get; set; }

    /// <summary>
    /// Whether the update can be left to the desktop's software center; never on this service.
    /// </summary>
    public bool IsUpgradableGnomeSoftware { get; set; }
}
