/*
 * Wraps one VpnDriverCommunication link. The constructor forwards the link's error, idle, control
 * channel and pause events straight to its own events or to the platform tools. Status and site
 * status events go through handlers that track the deployment state. SynchronizeSiteConfig
 * compares the serialized configuration with the last one sent, and it sends a deploy or undeploy
 * only when the configuration changed or OutOfSync is set. A disconnect clears the remembered
 * configuration, and a site report that misses a deployed site sets OutOfSync, so either way the
 * next synchronization sends again.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The VPN driver of one session over VpnDriverCommunication: deploys the site configuration when
/// it changed and relays the control channel messages of the sites.
/// </summary>
public class VpnDriverClient : IVpnDriver, IVpnDriverControlChannelCommunication
{
    private readonly VpnDriverCommunication _communication;
    /// <summary>
    /// JSON of the configuration last sent; null means nothing is known to be deployed, so the next
    /// configuration is always sent.
    /// </summary>
    private string? _deployedConfigJson;
    /// <summary>
    /// Names of the sites last sent, checked against each site status report; Close and disconnect
    /// leave it as it is, but the check runs only while _deployedConfigJson is set.
    /// </summary>
    private HashSet<string> _deployedSites = new();

    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event ErrorDelegate? OnError;
    public event ConnectionChangedDelegate? OnConnectionChanged;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;
    public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

    public VpnDriverClient(ITextCommunicationFactory driverCommunicationFactory, string driverName, IPlatformTools platformTools)
    {
        DriverName = driverName;
        _communication = new VpnDriverCommunication(driverCommunicationFactory);
        _communication.OnStatusChanged += HandleStatusChanged;
        _communication.OnSiteStatusChanged += HandleSiteStatusChanged;
        _communication.OnError += (code, message) => OnError?.Invoke(code, message);
        _communication.OnNetworkIdleStatusReceived += secondsIdle => OnNetworkIdleStatus?.Invoke(secondsIdle);
        _communication.OnSendToMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
        _communication.OnSendToErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
        // The driver can ask the client to pause or resume; the value goes straight to the
        // platform tools.
        _communication.OnPauseOrResumeReceived += pause => platformTools.Pause = pause;
    }

    public string DriverName { get; }

    public bool Connected { get; private set; }

    public bool OutOfSync { get; private set; }

    public void Connect() => _communication.Connect();

    public void Close()
    {
        _communication.Close();
        // Because the deployed configuration is forgotten, the first SynchronizeSiteConfig after
        // the next Connect sends it again.
        _deployedConfigJson = null;
    }

    public void SetLogLevel(LogLevel logLevel) => _communication.SetLogLevel(logLevel);

    public void LogExtraInfo() => _communication.LogExtraInfo();

    /// <summary>
    /// Deploys the configuration unless the driver already holds this one; a configuration with no
    /// site undeploys.
    /// </summary>
    public bool SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        var configJson = Serializer.ToJson(siteConfig);
        // Example: the same configuration passed twice in a row returns false the second time,
        // unless a site report in between set OutOfSync.
        if (configJson == _deployedConfigJson && !OutOfSync) return false;

        if (siteConfig.Sites.Count == 0)
        {
            Log.Info($"{DriverName}: no site to deploy. Undeploying.");
            _communication.UnDeploy();
        }
        else
        {
            Log.Info($"{DriverName}: deploying {siteConfig.Sites.Count} sites.");
            _communication.Deploy(siteConfig);
        }

        _deployedConfigJson = configJson;
        // Site names come from the configuration sent, not from any reply of the driver, so later
        // reports are checked against what was asked for.
        _deployedSites = siteConfig.Sites.Select(site => site.Name).ToHashSet();
        OutOfSync = false;
        return true;
    }

    /// <summary>
    /// Each gateway gets its own disconnect request, in list order; an empty list sends nothing.
    /// </summary>
    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways)
    {
        foreach (var disconnectedGateway in disconnectedGateways)
        {
            Log.Info($"{DriverName}: disconnecting gateway '{disconnectedGateway.GatewayId}' of site '{disconnectedGateway.SiteId}'.");
            _communication.Disconnect(disconnectedGateway);
        }
    }

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) => _communication.SendToMessage(contract);

    private void HandleStatusChanged(VpnDriverCommunicationStatus status)
    {
        var connected = status == VpnDriverCommunicationStatus.Connected;
        // Repeated reports of the same state are dropped, so OnConnectionChanged fires only on a
        // real change.
        if (connected == Connected) return;

        Connected = connected;
        if (!connected)
        {
            // A new driver connection starts with nothing deployed.
            _deployedConfigJson = null;
        }
        OnConnectionChanged?.Invoke(connected);
    }

    private void HandleSiteStatusChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
    {
        // A driver that reports none of a deployed site has lost the deployment, e.g. after a
        // restart; the next synchronization deploys again.
        if (_deployedConfigJson != null && _deployedSites.Any(site => !sites.Statuses.ContainsKey(site)))
        {
            Log.Info($"{DriverName}: driver does not report every deployed site. Will deploy again.");
            OutOfSync = true;
        }
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
    }
}
