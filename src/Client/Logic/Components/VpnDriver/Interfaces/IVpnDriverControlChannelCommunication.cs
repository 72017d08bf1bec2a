using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// Carries control channel messages between the sites' gateways and the client through the VPN
/// driver.
/// </summary>
public interface IVpnDriverControlChannelCommunication
{
    bool Connected { get; }

    event ConnectionChangedDelegate OnConnectionChanged;
    event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
}
