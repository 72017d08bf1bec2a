using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Vpn;

public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);

public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, JsonNode message);

public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);

/// <summary>
/// A VPN device as its host, the VPN driver, drives it: the host deploys the sites with the client
/// certificate and CA, relays control-channel messages to the sites, logs out, and passes the
/// device's events back to the client.
/// </summary>
public interface IVpnDevice
{
    event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
    event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    void Connect();

    void Deploy(string deploymentJson, string p12, string ca);

    void SendToServer(VpnDriverControlChannelMessageContract contract);

    void Logout(bool undeploy = true);
}
