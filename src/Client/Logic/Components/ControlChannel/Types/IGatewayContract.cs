namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A request payload sent to a gateway; the client stamps its API version on each.
/// </summary>
public interface IGatewayContract
{
    int Version { get; set; }
}
