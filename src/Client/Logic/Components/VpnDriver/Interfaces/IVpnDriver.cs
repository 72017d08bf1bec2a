using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The VPN driver as the session sees it: deploys the site configuration and reports site
/// statuses and errors.
/// </summary>
public interface IVpnDriver
{
    string DriverName { get; }

    bool Connected { get; }

    /// <summary>
    /// True while the driver may not hold the configuration last synchronized.
    /// </summary>
    bool OutOfSync { get; }

    event SiteStatusChangedDelegate OnSiteStatusChanged;
    event ErrorDelegate OnError;
    event ConnectionChangedDelegate OnConnectionChanged;
    event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    void Connect();

    void Close();

    void SetLogLevel(LogLevel logLevel);

    void LogExtraInfo();

    /// <summary>
    /// True when the configuration was sent to the driver, which then sets up every site anew.
    /// </summary>
    bool SynchronizeSiteConfig(SiteConfig siteConfig);

    void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways);
}
