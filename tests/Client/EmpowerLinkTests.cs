using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Client.Resources;
using Shared.Debug;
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
        var sessionCollection = new SessionCollection();
        var settingsManager = new SettingsManager(folder, isService: false, isWeb: false);
        var secureStorage = new SecureStorage(folder);
        var platformTools = new PlatformTools();
        var systemInformationProvider = new SystemInformationProvider();
        var logPackageHandler = new LogPackageHandler();
        var versionUpdateLogic = new VersionUpdateLogic(folder, new HttpClient());
        var setup = new Setup(folder, sessionCollection, secureStorage);
        var statusProvider = new StatusProvider(new SetupLogic(setup, settingsManager, () => null), logPackageHandler, settingsManager,
            secureStorage, systemInformationProvider, versionUpdateLogic, new AppSettings(ClientType.Desktop, setup, settingsManager), sessionCollection);
        var sessionLogicFactory = new SessionLogicFactory(new AppConfiguration(settingsManager, secureStorage, platformTools), statusProvider, setup,
            versionUpdateLogic, systemInformationProvider, logPackageHandler, null, ClientType.Desktop, folder);
        statusProvider.SessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, sessionCollection, new ClientIdleLogic(platformTools));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var ui = new Ui(((IPEndPoint)listener.LocalEndpoint).Port);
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

        var refused = ui.Call("setAutoStart", new { autoStart = true })["error"];
        Assert.Equal(-10, (int)refused["code"]);
        Assert.Equal("Not allowed", (string)refused["message"]);

        Assert.True(await liveApp.PingAsync(10000));
        ui.Dispose();
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.False(await liveApp.PingAsync(10000));
    }
}
