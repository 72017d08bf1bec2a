// Stands in for the VPN driver service: a JSON-RPC server on a loopback port for what the client's
// VpnDriverCommunication sends, hosting one ProxyVpnDevice whose events go back as notifications.
// Usage: Driver <port>; the lines "pause" and "resume" on its console pause and resume the client.
using System.Net;
using System.Net.Sockets;
using Driver;
using Shared.Base.Stream;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Proxy;

if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("Usage: Driver <port>");
    return 2;
}

var device = new ProxyVpnDevice();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Log.Info($"VPN driver listening on {listener.LocalEndpoint}");

// "pause" or "resume" typed on the console is sent to the client.
_ = Task.Run(() =>
{
    while (Console.ReadLine()?.Trim() is { } line)
    {
        if (line is "pause" or "resume") DriverSession.Pause(line == "pause");
    }
});

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        Log.Info($"Client {client.Client.RemoteEndPoint} connected");
        var session = new DriverSession(device);
        using var rpc = JsonRpcFactory.CreateJsonRpc(new TcpTextMessageCommunication(client), "Driver", session);
        session.Attach(rpc);
        rpc.StartListening();
        await rpc.Completion.ContinueWith(_ => { });
        Log.Info("Client disconnected");
        session.Detach();
    });
}
