namespace Shared.Communication.Rpc;

/// <summary>
/// The error object of a JSON-RPC reply.
/// </summary>
public class RpcError
{
    public int Code { get; set; }

    public string Message { get; set; }

    public override string ToString() => $"{Code}: {Message}";
}
