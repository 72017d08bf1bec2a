/*
 * Exposes one site's control traffic as a text message stream over the shared driver connection.
 * Incoming driver messages are filtered by site id, re-serialized to JSON and queued in a channel
 * that ReadMessageAsync drains. Outgoing text is buffered until a newline arrives, then parsed as
 * one JSON document and sent with the site id. A driver disconnect, an error for this site, or
 * Dispose cancels the token, so pending and later reads fail with IOException.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Json = Shared.Utility.Json;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;

namespace Shared.Client.Logic.Components.VpnDriver;

// A wrapper that allows us to invoke an m-tls control connection via a single connected protocol independent
// network stream.
public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
{
    private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
    private readonly string _siteId;
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Unbounded, so FilterIncomingMessage never waits for a reader while running in the driver's
    /// event handler.
    /// </summary>
    private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();
    /// <summary>
    /// Holds text received since the last newline; read and written only under _writeLock.
    /// </summary>
    private string _sendBuffer = "";
    private readonly object _writeLock = new();


    public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
    {
        _siteId = siteId;
        _vpnDriverCommunication = vpnDriverCommunication;
        vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
        vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
        vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
    }

    private void FilterIncomingMessage(string siteId, object message)
    {
        if (siteId != _siteId) return;
        var jsonMessage = Json.Serializer.ToJson(message);
        try
        {
            _incomingMessages.Writer.TryWrite(jsonMessage);
        }
        catch (InvalidOperationException)
        {
            // The writer was completed from another thread. Allow this by just ignoring the out of order message.
        }
    }

    private void ConnectionChanged(bool connected)
    {
        if (!connected)
        {
            // A cancelled CancellationTokenSource cannot be reset, so after a disconnect this
            // instance cannot read again and a new channel is needed.
            _cancellationTokenSource.Cancel();
        }
    }

    private void Disconnect(string siteId)
    {
        if (siteId != _siteId) return;
        _cancellationTokenSource.Cancel();
    }

    public async Task<string> ReadMessageAsync()
    {
        try
        {
            // Cancellation is reported as a lost connection and a completed writer as an
            // already-closed connection, both as IOException.
            return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            throw new IOException($"'{_siteId}': vpnd connection is lost.");
        }
        catch (ChannelClosedException)
        {
            throw new IOException($"'{_siteId}': connection already closed.");
        }
    }

    public void SendMessage(string message)
    {
        lock (_writeLock)
        {
            _sendBuffer += message;

            // NOTE: needs to have \n at the end for proper framing
            var idx = _sendBuffer.IndexOf('\n');
            if (idx == -1)
                return;

            var toSend = _sendBuffer;
            // The buffer is cleared before parsing, so text that fails JsonDocument.Parse is
            // dropped and the exception goes to the caller.
            _sendBuffer = "";

            var jsonDocument = JsonDocument.Parse(toSend);
            var contract = new VpnDriverControlChannelMessageContract { SiteId = _siteId, Message = jsonDocument };
            _vpnDriverCommunication.SendControlChannelMessage(contract);
        }
    }

    public Task SendMessageAsync(string message)
    {
        // Runs the blocking send on the thread pool. The lock serializes concurrent calls but does
        // not fix their order.
        return Task.Run(() => SendMessage(message));
    }

    public void Dispose()
    {
        try
        {
            // Unsubscribing first stops new events from reaching this instance before the token
            // and writer are shut down.
            _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
            _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
            _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
            _cancellationTokenSource.Cancel();
            // The writer is completed after cancelling. Driver messages already on their way then
            // fail in TryWrite and are ignored by FilterIncomingMessage.
            _incomingMessages.Writer.Complete();
        }
        catch (ThreadAbortException)
        {
        }
    }
}
