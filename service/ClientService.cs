/*
 * Builds the client's parts once and then drives them one tick at a time. The constructor has to
 * follow a fixed order: the status provider needs the setup logic, the session factory needs the
 * status provider, and the session logic needs the factory. ProcessAsync is the only per-tick
 * entry, and it is called over and over from a single loop.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Debug;

namespace Shared.Service;

/// <summary>
/// The client's parts, created and joined as the service runs them: settings and storage in the
/// data folder, the setup, the sessions, and the status provider that the UIs talk to.
/// </summary>
public sealed class ClientService
{
    public ClientService(string dataFolder, ITextCommunicationFactory vpnDriverLink, IPlatformTools platformTools)
    {
        var settingsManager = new SettingsManager(dataFolder, isService: false, isWeb: false);
        SecureStorage = new SecureStorage(dataFolder);
        var systemInformationProvider = new SystemInformationProvider();
        var logPackageHandler = new LogPackageHandler();
        var versionUpdateLogic = new VersionUpdateLogic(Path.Combine(dataFolder, "updates"), new HttpClient());
        // Sessions is already set here, because property initializers run before the constructor
        // body.
        var setup = new Setup(dataFolder, Sessions, SecureStorage);
        // This starts as null and is filled in below. The lambda reads the variable when it is
        // called, not now, so SetupLogic must not ask for a controller login API before the
        // constructor has finished.
        SessionLogicFactory sessionLogicFactory = null;
        SetupLogic = new SetupLogic(setup, settingsManager, () => sessionLogicFactory.CreateControllerLoginApi());
        AppSettings = new AppSettings(ClientType.Desktop, setup, settingsManager);
        StatusProvider = new StatusProvider(SetupLogic, logPackageHandler, settingsManager, SecureStorage,
            systemInformationProvider, versionUpdateLogic, AppSettings, Sessions);
        sessionLogicFactory = new SessionLogicFactory(new AppConfiguration(settingsManager, SecureStorage, platformTools),
            StatusProvider, setup, versionUpdateLogic, systemInformationProvider, logPackageHandler, vpnDriverLink,
            ClientType.Desktop, dataFolder);
        SessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, Sessions, new ClientIdleLogic(platformTools));
        // This is set last because the session logic can only be built once the factory exists,
        // and the factory itself needs the status provider.
        StatusProvider.SessionCollectionLogic = SessionCollectionLogic;
    }

    public SessionCollection Sessions { get; } = new();
    public SecureStorage SecureStorage { get; }
    public AppSettings AppSettings { get; }
    public SetupLogic SetupLogic { get; }
    public StatusProvider StatusProvider { get; }
    public SessionCollectionLogic SessionCollectionLogic { get; }

    /// <summary>
    /// One tick: the setup's queued work, then the sessions.
    /// </summary>
    public async Task ProcessAsync(Time currentTime)
    {
        // If the setup step throws, the session step is skipped for this tick and the exception
        // reaches the caller.
        SetupLogic.Process(currentTime);
        await SessionCollectionLogic.ProcessAsync(currentTime);
    }
}
