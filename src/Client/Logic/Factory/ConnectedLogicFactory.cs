/*
 * Holds the session-wide services passed in and hands them to each logic it makes, so the logics
 * of one session share one token provider, certificate provider, controller API and action center.
 * The only state it keeps between calls is the VPN driver client made by CreateVpnDriverLogic,
 * which CreateSitesLogic then wraps for the gateway logics. Calling CreateSitesLogic before
 * CreateVpnDriverLogic would give the gateway factory a null driver. Every other method builds a
 * new object from its arguments and the stored services.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes the logics of a signed-in session. They are made in this order (see
/// SessionLogic.PrepareStateAsync): site status provider, device network, VPN driver, user actions,
/// sites, client apps, controller; the sites reach their gateways through the VPN driver made
/// last.
/// </summary>
public class ConnectedLogicFactory
{
    /// <summary>
    /// Name given to every VPN driver client this factory makes; VpnDriverClient puts it at the
    /// start of its log lines.
    /// </summary>
    public const string VpnDriverName = "vpn-driver";

    private readonly ClientType _clientType;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ControllerApi _controllerApi;
    private readonly IActionCenter _actionCenter;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly LogPackageHandler _logPackageHandler;
    private readonly ITextCommunicationFactory _vpnDriverLink;
    private readonly TimeoutSettings _timeoutSettings;
    private readonly IPlatformTools _platformTools;
    /// <summary>
    /// Replaced on each CreateVpnDriverLogic call, so a later CreateSitesLogic always reaches the
    /// newest driver client.
    /// </summary>
    private VpnDriverClient _vpnDriver;

    public ConnectedLogicFactory(ClientType clientType, ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider, ControllerApi controllerApi, IActionCenter actionCenter,
        DeviceClaimsHandler deviceClaimsHandler, ProviderHandlerFactory providerHandlerFactory,
        ISystemInformationProvider systemInformationProvider, LogPackageHandler logPackageHandler,
        ITextCommunicationFactory vpnDriverLink, TimeoutSettings timeoutSettings, IPlatformTools platformTools)
    {
        _clientType = clientType;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _controllerApi = controllerApi;
        _actionCenter = actionCenter;
        _deviceClaimsHandler = deviceClaimsHandler;
        _providerHandlerFactory = providerHandlerFactory;
        _systemInformationProvider = systemInformationProvider;
        _logPackageHandler = logPackageHandler;
        _vpnDriverLink = vpnDriverLink;
        _timeoutSettings = timeoutSettings;
        _platformTools = platformTools;
    }

    /// <summary>
    /// The provider gets only the token and certificate providers; it subscribes to their events
    /// when it is constructed and follows them until it is disposed.
    /// </summary>
    public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData) =>
        new(_tokenProvider, _certificateProvider);

    /// <summary>
    /// A web client has no network of its own to watch.
    /// </summary>
    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider) =>
        _clientType == ClientType.Web
            ? new NullDeviceNetworkLogic()
            : new DeviceNetworkLogic(_tokenProvider, siteStatusProvider, _systemInformationProvider);

    /// <summary>
    /// Each signed-in period has its own link to the VPN driver; the VPN driver logic closes it.
    /// </summary>
    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
    {
        _vpnDriver = new VpnDriverClient(_vpnDriverLink, VpnDriverName, _platformTools);
        // The retry timer is made with Inactive behavior and the values as given; the VPN driver
        // logic receives the same site status provider that the other logics share.
        return new VpnDriverLogic(_vpnDriver, new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive),
            siteStatusProvider, _certificateProvider);
    }

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData) =>
        new(loginData, _actionCenter, _controllerApi, _providerHandlerFactory);

    public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        // Gateways reach the VPN driver through a text communication factory over the current
        // driver client rather than a link of their own; the tokenProvider argument is used here,
        // not the stored one.
        var gatewayLogicFactory = new GatewayLogicFactory(new VpnDriverTextCommunicationFactory(_vpnDriver),
            tokenProvider, _deviceClaimsHandler, siteStatusProvider, userActionLifeCycleLogic, _logPackageHandler);
        return new SitesLogic(gatewayLogicFactory, siteStatusProvider);
    }

    public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic,
        UserActionLifeCycleLogic userActionLifeCycleLogic) =>
        new(tokenProvider, sitesLogic, userActionLifeCycleLogic);

    /// <summary>
    /// The controller logic is the only one given the device claims update frequency from the
    /// timeout settings.
    /// </summary>
    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider) =>
        new(loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi, userActionLifeCycleLogic,
            _tokenProvider, _certificateProvider, siteStatusProvider, _timeoutSettings.DeviceClaimsUpdateFrequency);
}
