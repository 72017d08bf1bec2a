using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

public static class JsonRpcFactory
{
    /// <summary>
    /// JSON-RPC over the link, one JSON message a line, serving the target's methods. The caller
    /// starts listening once it is ready for incoming calls.
    /// </summary>
    public static JsonRpc CreateJsonRpc(ITextMessageCommunication communication, string logTag, object target)
    {
        var stream = communication.AsStream(logTag);
        var handler = new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter());
        return new JsonRpc(handler, target)
        {
            TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource(logTag)
        };
    }
}
