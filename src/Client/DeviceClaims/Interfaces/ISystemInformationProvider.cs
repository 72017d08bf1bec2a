using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface ISystemInformationProvider
{
    DeviceInfo DeviceInfo { get; }

    /// <summary>
    /// The DNS suffixes of the network interfaces that are up, without loopback and tunnels.
    /// </summary>
    string[] GetFilteredDnsSuffixes();

    /// <summary>
    /// The network interfaces without loopback and tunnels.
    /// </summary>
    IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

    /// <summary>
    /// What a web client reports about the browser it runs in.
    /// </summary>
    void SetWebInformation(string locale, string os, string deviceId, object browser);
}
