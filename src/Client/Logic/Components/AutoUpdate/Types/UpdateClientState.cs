/*
 * States an update offer moves through, from no offer to fetched or failed.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public enum UpdateClientState
{
    None,
    Available,
    Downloading,
    Downloaded,
    Error
}
