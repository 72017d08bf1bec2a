/*
 * Holds app-wide services and, for each profile, builds a fresh set of per-session services before
 * passing them to SessionLogic.CreateAsync. The token provider comes first because the certificate
 * provider, controller API and login API are built on it, and the controller API in turn needs the
 * certificate provider and the device claims handler. The same instances go into both the login
 * logic factory and the connected logic factory, so signing in and the connected logics of one
 * session see the same tokens and certificates. CreateControllerLoginApi builds a separate set
 * that no session shares.
 */
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes the session of a profile with everything that belongs to it alone: its tokens,
/// certificates, controller APIs, device claims, action center and the factories of its login and
/// connected logics.
/// </summary>
public class SessionLogicFactory
{
    private readonly AppConfiguration _appConfig;
    private readonly StatusProvider _statusProvider;
    private readonly Setup _setup;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly LogPackageHandler _logPackageHandler;
    private readonly ITextCommunicationFactory _vpnDriverLink;
    private readonly ClientType _clientType;
    private readonly string _dataFolder;

    public SessionLogicFactory(AppConfiguration appConfig, StatusProvider statusProvider, Setup setup,
        IVersionUpdateLogic versionUpdateLogic, ISystemInformationProvider systemInformationProvider,
        LogPackageHandler logPackageHandler, ITextCommunicationFactory vpnDriverLink,
        ClientType clientType, string dataFolder)
    {
        _appConfig = appConfig;
        _statusProvider = statusProvider;
        _setup = setup;
        _versionUpdateLogic = versionUpdateLogic;
        _systemInformationProvider = systemInformationProvider;
        _logPackageHandler = logPackageHandler;
        _vpnDriverLink = vpnDriverLink;
        _clientType = clientType;
        _dataFolder = dataFolder;
    }

    /// <summary>
    /// Nothing made here is cached, so two calls for the same profile give two sessions with
    /// separate tokens, certificates and action centers.
    /// </summary>
    public async Task<ISessionLogic> CreateAsync(Profile profile)
    {
        var tokenProvider = new TokenProvider();
        var certificateProvider = new CertificateProvider(_appConfig.SecureStorage, tokenProvider);
        // Device scripts live in a device-scripts folder under the data folder given to the
        // constructor; every session and every standalone login API points at that same folder.
        var deviceClaimsHandler = new DeviceClaimsHandler(_systemInformationProvider, Path.Combine(_dataFolder, "device-scripts"));
        var controllerApi = CreateControllerApi(tokenProvider, certificateProvider, deviceClaimsHandler);
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, _appConfig.SecureStorage, tokenProvider, false);
        var actionCenter = new ActionCenter();
        // The action center's SendSamlLink is passed as a callback, so the identity provider
        // handlers of this session report through this session's action center.
        var providerHandlerFactory = new ProviderHandlerFactory(actionCenter.SendSamlLink);
        var loginLogicFactory = new LoginLogicFactory(actionCenter, controllerLoginApi, _statusProvider.AppSettings,
            _appConfig.SecureStorage, _appConfig.SettingsManager, providerHandlerFactory);
        var connectedLogicFactory = new ConnectedLogicFactory(_clientType, tokenProvider, certificateProvider,
            controllerApi, actionCenter, deviceClaimsHandler, providerHandlerFactory, _systemInformationProvider,
            _logPackageHandler, _vpnDriverLink, _appConfig.SettingsManager.TimeoutSettings, _appConfig.PlatformTools);

        // The await uses ConfigureAwait(false), so the rest of the method does not return to the
        // caller's synchronization context.
        return await SessionLogic.CreateAsync(actionCenter, profile, tokenProvider, deviceClaimsHandler,
            loginLogicFactory, connectedLogicFactory, _appConfig, _versionUpdateLogic, _statusProvider,
            new SessionDetailsHandler(), certificateProvider, _clientType, controllerApi, controllerLoginApi).ConfigureAwait(false);
    }

    /// <summary>
    /// A controller sign-in API on its own, as the setup logic uses to make a profile.
    /// </summary>
    public IControllerLoginApi CreateControllerLoginApi()
    {
        var tokenProvider = new TokenProvider();
        var certificateProvider = new CertificateProvider(_appConfig.SecureStorage, tokenProvider);
        var deviceClaimsHandler = new DeviceClaimsHandler(_systemInformationProvider, Path.Combine(_dataFolder, "device-scripts"));
        var controllerApi = CreateControllerApi(tokenProvider, certificateProvider, deviceClaimsHandler);
        return new ControllerLoginApi(controllerApi, certificateProvider, _appConfig.SecureStorage, tokenProvider, false);
    }

    /// <summary>
    /// Each controller API gets a new OverrideSrcIpProvider and the controller connection timeout
    /// from the current settings.
    /// </summary>
    private ControllerApi CreateControllerApi(TokenProvider tokenProvider, CertificateProvider certificateProvider,
        DeviceClaimsHandler deviceClaimsHandler) =>
        new(_appConfig.SecureStorage, _systemInformationProvider, certificateProvider, tokenProvider, _setup,
            deviceClaimsHandler, new OverrideSrcIpProvider(), _appConfig.SettingsManager.TimeoutSettings.ControllerConnectionTimeout);
}
