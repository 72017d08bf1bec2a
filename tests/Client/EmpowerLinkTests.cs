/*
 * Runs an EmpowerLiveApp in web mode over one accepted loopback TCP connection, using the status
 * provider that a ClientService builds on a temporary folder. It checks the answers to ready,
 * setProfile and setAutoStart, and the ping before and after the other end closes.
 */
using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Resources;
using Shared.Service;
using Shared.Tests.EndToEnd;
using Xunit;

namespace Shared.Tests.Client;

/// <summary>
/// The Empower link of one UI, over a loopback connection, on the status provider as the service builds it.
/// </summary>
public class EmpowerLinkTests
{
    [Fact]
    public async Task AWebUiGetsTheStateOnReadyAnErrorMessageWhereACallFailsMinus10ForDesktopCallsAndAPing()
    {
        var folder = Directory.CreateTempSubdirectory("client-empower-").FullName;
        var statusProvider = new ClientService(folder, null, new PlatformTools()).StatusProvider;

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var ui = new Ui(((IPEndPoint)listener.LocalEndpoint).Port);
        // AcceptTcpClient blocks until a client connects on the port passed to Ui just before. The
        // listener is then stopped after this single connection.
        using var liveApp = new EmpowerLiveApp(new TcpTextMessageCommunication(listener.AcceptTcpClient()), statusProvider, isWeb: true);
        listener.Stop();
        var disconnected = new TaskCompletionSource();
        liveApp.OnDisconnect += disconnected.SetResult;
        liveApp.Start();

        Assert.Null(ui.Call("ready", new { autoLogin = false })["error"]);
        Assert.Equal("Idle", (string)ui.WaitForState(_ => true, "the state after ready")["connectionStatus"]);

        var failed = ui.Call("setProfile", new { profile = "none" })["result"];
        Assert.False((bool)failed["success"]);
        Assert.Equal(DisplayMessages.ProfileNotFound, (string)failed["errorMessage"]);

        // With isWeb true, setAutoStart is refused as an error with code -10, rather than as a
        // failed result the way setProfile is.
        var refused = ui.Call("setAutoStart", new { autoStart = true })["error"];
        Assert.Equal(-10, (int)refused["code"]);
        Assert.Equal("Not allowed", (string)refused["message"]);

        // Ping is true while the link is open. After disposal the test waits up to 30 seconds for
        // OnDisconnect, and then ping must be false.
        Assert.True(await liveApp.PingAsync(10000));
        ui.Dispose();
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.False(await liveApp.PingAsync(10000));
    }
}
