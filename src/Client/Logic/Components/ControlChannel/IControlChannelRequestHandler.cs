namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// A control channel request in flight, polled until its result has arrived.
/// </summary>
public interface IControlChannelRequestHandler
{
    bool ResultCollected();

    bool GetResult();
}
