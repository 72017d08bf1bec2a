using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// JSON-RPC link to the VPN driver. Calls block until done; a request waits at most its timeout.
/// Failures of the link surface as IOException (or wrapped in an AggregateException for Request),
/// and an error the driver returns as RemoteInvocationException.
/// </summary>
public class VpnRpc
{
    private readonly object _target;
    private readonly ITextCommunicationFactory _communicationFactory;
    private readonly object _lock = new();
    private JsonRpc? _jsonRpc;

    /// <summary>
    /// Raised when the link drops without Close being called.
    /// </summary>
    public event Action? OnDisconnected;

    public VpnRpc(object target, ITextCommunicationFactory communicationFactory)
    {
        _target = target;
        _communicationFactory = communicationFactory;
    }

    public void Connect()
    {
        Close();
        var communication = _communicationFactory.CreateTextCommunication();
        var jsonRpc = JsonRpcFactory.CreateJsonRpc(communication, "VpnRpc", _target);
        jsonRpc.Disconnected += HandleDisconnected;
        lock (_lock)
        {
            _jsonRpc = jsonRpc;
        }
        jsonRpc.StartListening();
    }

    public void Close()
    {
        JsonRpc? jsonRpc;
        lock (_lock)
        {
            jsonRpc = _jsonRpc;
            _jsonRpc = null;
        }

        if (jsonRpc == null) return;
        jsonRpc.Disconnected -= HandleDisconnected;
        jsonRpc.Dispose();
    }

    public void Notification(string method, object? parameter)
    {
        if (!GetJsonRpc().NotifyWithParameterObjectAsync(method, parameter).Wait(CommunicationHelper.DefaultTimeoutMilliseconds))
        {
            throw new IOException($"Notification '{method}' timed out.");
        }
    }

    /// <summary>
    /// Sends the parameter object by name and waits for the reply.
    /// </summary>
    public void Request(string method, object? parameters, int? timeoutMilliseconds = null)
    {
        var milliseconds = timeoutMilliseconds ?? CommunicationHelper.DefaultTimeoutMilliseconds;
        using var timeout = CommunicationHelper.GetTimeoutTokenSource(milliseconds);
        // The cancellation only asks the driver to cancel; the wait itself ends at the timeout.
        GetJsonRpc().InvokeWithParameterObjectAsync(method, parameters, timeout.Token).WaitAsync(TimeSpan.FromMilliseconds(milliseconds)).Wait();
    }

    /// <summary>
    /// Sends the parameters by position and returns the result.
    /// </summary>
    public T Request<T>(string method, params object[] parameters)
    {
        using var timeout = CommunicationHelper.GetTimeoutTokenSource();
        try
        {
            return GetJsonRpc().InvokeWithCancellationAsync<T>(method, parameters, timeout.Token)
                .WaitAsync(TimeSpan.FromMilliseconds(CommunicationHelper.DefaultTimeoutMilliseconds)).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is ConnectionLostException or ObjectDisposedException or TimeoutException)
        {
            throw new IOException(e.Message, e);
        }
    }

    private JsonRpc GetJsonRpc()
    {
        lock (_lock)
        {
            return _jsonRpc ?? throw new IOException("Not connected to the VPN driver.");
        }
    }

    private void HandleDisconnected(object? sender, JsonRpcDisconnectedEventArgs args)
    {
        Log.Debug($"VPN driver link lost: '{args.Description}' ('{args.Reason}')");
        lock (_lock)
        {
            if (_jsonRpc != sender) return;
            _jsonRpc = null;
        }
        OnDisconnected?.Invoke();
    }
}
