/*
 * Reads the options, creates the client service and runs its tick loop every 100 ms on the main
 * task. Meanwhile a background task accepts UI connections on a loopback port and gives each one
 * its own link to the shared status provider. Both loops stop on one cancellation source, which
 * the console cancel keys or the status provider's shutdown event trigger. A failed tick is logged
 * and the loop goes on.
 */
using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Service;

/// <summary>
/// The client service: keeps the profiles and sessions, runs their tick, and serves each UI that
/// connects to its loopback port (the Empower link: JSON-RPC, one message a line).
/// Arguments: --data DIR, --ui-port N, --driver HOST:PORT, --logs DIR.
/// </summary>
public static class Program
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(100);

    public static async Task<int> Main(string[] args)
    {
        var options = ReadOptions(args);
        // Relative paths, the default included, are resolved against the current directory.
        var dataFolder = Path.GetFullPath(options.GetValueOrDefault("data", "data"));
        var uiPort = int.Parse(options.GetValueOrDefault("ui-port", "7300"));
        // The value is split on ':', so it must be HOST:PORT; index 0 is the host and index 1 the
        // port, which int.Parse turns into a number when the service is created.
        var driver = options.GetValueOrDefault("driver", "127.0.0.1:7301").Split(':');
        Directory.CreateDirectory(dataFolder);
        Log.Folder = Path.GetFullPath(options.GetValueOrDefault("logs", Path.Combine(dataFolder, "logs")));

        var service = new ClientService(dataFolder, new TcpTextCommunicationFactory(driver[0], int.Parse(driver[1])), new PlatformTools());
        var statusProvider = service.StatusProvider;

        using var stop = new CancellationTokenSource();
        statusProvider.OnShutdown += stop.Cancel;
        Console.CancelKeyPress += (_, e) =>
        {
            // Keeps the process alive so the loop can end normally, stop the listener and log the
            // stop.
            e.Cancel = true;
            stop.Cancel();
        };

        var listener = new TcpListener(IPAddress.Loopback, uiPort);
        listener.Start();
        Log.Info($"Client service started. UI port 127.0.0.1:{uiPort}, VPN driver {driver[0]}:{driver[1]}, data '{dataFolder}'.");
        // Not awaited: accepting runs alongside the tick loop and ends by itself on cancellation
        // or when the listener fails.
        _ = ServeUisAsync(listener, statusProvider, stop.Token);

        while (!stop.IsCancellationRequested)
        {
            var currentTime = Time.GetTimeInSecondsSinceStart();
            try
            {
                await service.ProcessAsync(currentTime);
            }
            catch (Exception e)
            {
                Log.Error($"Tick failed: {e}");
            }
            // The delay does not watch the stop token, so a stop is noticed after the current tick
            // plus up to one interval.
            await Task.Delay(TickInterval).ContinueWith(_ => { });
        }

        listener.Stop();
        Log.Info("Client service stopped.");
        return 0;
    }

    private static async Task ServeUisAsync(TcpListener listener, StatusProvider statusProvider, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stop);
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                // A cancelled token, a socket error or a stopped listener all end accepting
                // without an error; the service keeps ticking.
                return;
            }
            Log.Info($"UI connected from {client.Client.RemoteEndPoint}.");
            var liveApp = new EmpowerLiveApp(new TcpTextMessageCommunication(client), statusProvider, isWeb: false);
            liveApp.OnDisconnect += () =>
            {
                Log.Info("UI disconnected.");
                // Each connection disposes its own link when its UI goes away.
                liveApp.Dispose();
            };
            liveApp.Start();
        }
    }

    private static Dictionary<string, string> ReadOptions(string[] args)
    {
        var options = new Dictionary<string, string>();
        // Arguments are read in pairs, so a last argument with no value after it is skipped; for
        // example, "--ui-port 7400 --data" gives only ui-port=7400.
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            if (!args[i].StartsWith("--"))
            {
                throw new ArgumentException($"Unknown argument '{args[i]}'. Use --data, --ui-port, --driver or --logs.");
            }
            // The key drops the two leading dashes, and an option given twice keeps its last
            // value.
            options[args[i][2..]] = args[i + 1];
        }
        return options;
    }
}
