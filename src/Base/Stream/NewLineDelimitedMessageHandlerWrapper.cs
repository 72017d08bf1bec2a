using StreamJsonRpc;

namespace Shared.Base.Stream;

/// <summary>
/// Frames JSON-RPC messages one per line over a pair of streams (the same stream may serve both).
/// </summary>
public class NewLineDelimitedMessageHandlerWrapper : NewLineDelimitedMessageHandler
{
    public NewLineDelimitedMessageHandlerWrapper(System.IO.Stream writer, System.IO.Stream reader, IJsonRpcMessageTextFormatter formatter)
        : base(writer, reader, formatter)
    {
    }
}
