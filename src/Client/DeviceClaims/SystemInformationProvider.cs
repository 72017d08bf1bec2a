/*
 * Fills DeviceInfo once, at construction, from the runtime environment, and answers queries about
 * the network interfaces. After that the values change only through SetWebInformation. It
 * overwrites fields in the same DeviceInfo instance every reader holds, so device claims read
 * later see the new values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Reports this machine as .NET sees it. The device id is derived from the machine name, so it
/// stays the same across starts.
/// </summary>
public class SystemInformationProvider : ISystemInformationProvider
{
    public SystemInformationProvider()
    {
        DeviceInfo = new DeviceInfo
        {
            DeviceId = Crypto.ComputeSha256Hash(Environment.MachineName),
            Hostname = Environment.MachineName,
            OperatingSystem = PlatformInformation.DetectOs().ToString(),
            OsVersion = RuntimeInformation.OSDescription,
            ClientVersion = ApplicationVersion.Current().Version,
            Locale = CultureInfo.CurrentCulture.Name
        };
    }

    public DeviceInfo DeviceInfo { get; }

    /// <summary>
    /// Only interfaces that are up count. Empty suffixes are dropped, and duplicates are removed
    /// ignoring case, keeping the first spelling seen.
    /// </summary>
    public string[] GetFilteredDnsSuffixes()
    {
        return GetFilteredNetworkInterfaces()
            .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up)
            .Select(networkInterface => networkInterface.GetIPProperties().DnsSuffix)
            .Where(suffix => !string.IsNullOrEmpty(suffix))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The interfaces are listed when the method runs, but loopback and tunnel ones are filtered
    /// out only as the result is enumerated.
    /// </summary>
    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(networkInterface => networkInterface.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));
    }

    /// <summary>
    /// Replaces the machine-derived device id and OS with the caller's values. Hostname and client
    /// version keep what the constructor set.
    /// </summary>
    public void SetWebInformation(string locale, string os, string deviceId, object browser)
    {
        DeviceInfo.Locale = locale;
        DeviceInfo.OperatingSystem = os;
        DeviceInfo.DeviceId = deviceId;
        DeviceInfo.Browser = browser;
    }
}
