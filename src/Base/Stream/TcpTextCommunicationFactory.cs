/*
 * Each time a link is asked for, opens a blocking TCP connection to the host and port fixed at
 * construction and wraps the connected client as a text message link.
 */
using System.IO;
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

/// <summary>
/// Connects a new TCP text message link to a fixed host and port.
/// </summary>
public class TcpTextCommunicationFactory : ITextCommunicationFactory
{
    private readonly string _host;
    private readonly int _port;

    public TcpTextCommunicationFactory(string host, int port)
    {
        _host = host;
        _port = port;
    }

    public ITextMessageCommunication CreateTextCommunication()
    {
        var client = new TcpClient();
        try
        {
            client.Connect(_host, _port);
        }
        catch (SocketException e)
        {
            // The unconnected client is disposed before the failure is reported as an IOException
            // that names the endpoint.
            client.Dispose();
            throw new IOException($"Cannot connect to {_host}:{_port}. {e.Message}", e);
        }

        return new TcpTextMessageCommunication(client);
    }
}
