using System;

namespace Shared.Communication.Rpc;

/// <summary>
/// The peer answered a JSON-RPC request with an error.
/// </summary>
public class RpcException : Exception
{
    public RpcException(RpcError rpcError) : base(rpcError.Message)
    {
        RpcError = rpcError;
    }

    public RpcError RpcError { get; }
}
