/*
 * Creates text message channels over the VPN driver's control channel, one per id, and throws an
 * IOException while the driver is not connected.
 */
using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

public class VpnDriverTextCommunicationFactory : ITextMessageCommunicationFactory
{
    private IVpnDriverControlChannelCommunication VpnDriverControlChannel { get; }

    public VpnDriverTextCommunicationFactory(IVpnDriverControlChannelCommunication vpnDriverControlChannel) =>
        VpnDriverControlChannel = vpnDriverControlChannel;
    
    public ITextMessageCommunication CreateTextMessageCommunication(string id)
    {
        if (!VpnDriverControlChannel.Connected)
        {
            throw new IOException("VPN driver is not reachable.");
        }
        // Each call makes a new channel object over the same driver connection, tagged with the
        // given id.
        return new Shared.Client.Logic.Components.VpnDriver.VpnDriverControlChannel(VpnDriverControlChannel, id);
    }
}
