using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

/// <summary>
/// A text message link over a TCP connection, one message a line. Used on loopback for the UI
/// link and the VPN driver link.
/// </summary>
public class TcpTextMessageCommunication : ITextMessageCommunication
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly StreamReader _reader;

    public TcpTextMessageCommunication(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
        _reader = new StreamReader(_stream, new UTF8Encoding(false));
    }

    public async Task<string> ReadMessageAsync()
    {
        return await _reader.ReadLineAsync().ConfigureAwait(false) ?? throw new IOException("Connection closed by the peer.");
    }

    public void SendMessage(string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message);
        _stream.Write(bytes, 0, bytes.Length);
    }

    public Task SendMessageAsync(string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message);
        return _stream.WriteAsync(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// The connection's own stream already carries newline-delimited text.
    /// </summary>
    public System.IO.Stream AsStream(string logTag) => _stream;

    public void Dispose()
    {
        _reader.Dispose();
        _client.Dispose();
    }
}
