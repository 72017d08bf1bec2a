/*
 * Watches the device's network to decide when the client should suspend or resume, and when its IP
 * addresses change. Initialize records the starting set of usable adapter addresses and subscribes
 * to OS address-change events, which reset the check timer. ProcessAsync is called repeatedly with
 * the current time and does work at most once per timer interval. It rescans addresses and raises
 * OnIpAddressChange on a difference, then looks for the trusted DNS suffix from the authorization
 * data to raise OnSuspendAsync or OnResume. The _suspended flag carries the trusted-network state
 * from one call to the next.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public class DeviceNetworkLogic : IDeviceNetworkLogic
    {
        private readonly ITokenProvider tokenProvider;
        private readonly SiteStatusProvider siteStatusProvider;
        private readonly ISystemInformationProvider systemInformationProvider;

        /// <summary>
        /// This timer controls how often we check for network adapter change.
        /// </summary>
        private readonly RetryTimer _checkDeviceNetworkRetryTimer;
        private bool _suspended;
        /// <summary>
        /// Holds pairs of (lower-cased adapter description, address text) from the last accepted
        /// scan, and is null until Initialize runs.
        /// </summary>
        private HashSet<(string, string)> _adapterIps;
        /// <summary>
        /// Static, so the last warning text is shared by every instance. An identical repeat is
        /// logged at debug level instead of as a warning.
        /// </summary>
        private static string _loggedErrorMessage;
        /// <summary>
        /// Kept so that Dispose can detach the OS event handler.
        /// </summary>
        private NetworkChangeSubscription _networkChangeSubscription;

        private const int NetworkCheckFrequency = 30; // number of seconds before trying to check network access adapters

        public DeviceNetworkLogic(ITokenProvider tokenProvider,
                                  SiteStatusProvider siteStatusProvider,
                                  ISystemInformationProvider systemInformationProvider)
        {
            this.tokenProvider = tokenProvider;
            this.siteStatusProvider = siteStatusProvider;
            this.systemInformationProvider = systemInformationProvider;
            _checkDeviceNetworkRetryTimer = new RetryTimer(NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
        }

        public event Func<Task> OnSuspendAsync;
        public event Resume OnResume;
        public event IpAddressChange OnIpAddressChange;

        /// <summary>
        /// Must run before ProcessAsync, because each later scan is compared against the set stored
        /// here.
        /// </summary>
        public void Initialize()
        {
            Log.Debug("Getting initial network info.");
            _adapterIps = GetValidAdapterIps();
            Log.Info("Initial network: " + string.Join(", ", _adapterIps));
            // Address changes reported by the OS call ResetTimer, which resets the scan timer with
            // a 3-second buffer.
            _networkChangeSubscription = new NetworkChangeSubscription(ResetTimer);
        }

        /// <summary>
        /// Scans the provider's filtered interfaces. It keeps only adapters whose status is Up and,
        /// on those, only IPv4 or IPv6 addresses that are not unspecified, loopback, link-local,
        /// broadcast or multicast, and that don't start with the 2001:: text. Any exception is
        /// logged and yields an empty set, which ProcessAsync treats as no change.
        /// </summary>
        private HashSet<(string, string)> GetValidAdapterIps()
        {
            try
            {
                var validAdapterIps = new HashSet<(string, string)>();
                IEnumerable<NetworkInterface> networkInterfaces = systemInformationProvider.GetFilteredNetworkInterfaces();

                foreach (var ni in networkInterfaces)
                {
                    Log.Debug($"Checking adapter {ni.Name}.");
                    // Lower-cased so that a change only in the casing of the description produces
                    // the same tuple and doesn't count as an address change.
                    string description = ni.Description.ToLower();

                    var status = ni.OperationalStatus;

                    if (status != OperationalStatus.Up)
                    {
                        /// Address not up or available.
                        Log.Debug($"Adapter {ni.Name} is ignored.");
                        continue;
                    }

                    foreach (UnicastIPAddressInformation address in ni.GetIPProperties().UnicastAddresses)
                    {
                        Log.Debug($"Processing address {address.Address} for adapter {ni.Name}.");
                        var bytes = address.Address.GetAddressBytes();
                        string addressString = address.Address.ToString();

                        // The IPv4 multicast test keeps the top four bits of the first octet. For
                        // example, 230 is 0xE6, and 0xE6 & 0xF0 = 0xE0, so every first octet from
                        // 224 to 239 is skipped.
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // Address 0.0.0.0
                            // Address 127.0.0.0
                            // Address 169.254.0.0
                            // Address 255.255.255.255
                            if (addressString.StartsWith("0.") ||
                                addressString.StartsWith("127.") ||
                                addressString.StartsWith("169.254.") ||
                                addressString == "255.255.255.255" ||
                                (bytes[0] & 0xF0) == 0xE0 /*  224.0.0.0 - 239.255.255.255 */)
                            {
                                continue;
                            }
                        }
                        else if (address.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            // Address ::
                            // Address ::1
                            // Address FE80::
                            // Address 2001::
                            if (bytes.All(x => x == 0) ||
                                addressString == "::1" ||
                                (bytes[0] == 0xFE && (bytes[1] & 0xC0) == 0x80) ||
                                addressString.StartsWith("2001::"))
                            {
                                // Reached for the all-zero address, for ::1 and for link-local
                                // addresses. bytes[1] & 0xC0 keeps the top two bits, so fe80
                                // (0x80) through febf (0xBF) match, while fec0 (0xC0) doesn't.
                                continue;
                            }
                        }
                        else
                        {
                            // Addresses of any family other than IPv4 and IPv6 are dropped.
                            continue;
                        }

                        validAdapterIps.Add((description, addressString));
                    }
                }

                return validAdapterIps;
            }
            catch (Exception ex)
            {
                Log.Warn($"GetValidAdapterIps exception: {ex}");
            }
            return new HashSet<(string, string)>();
        }

        /// <summary>
        /// Returns early while the site status reports a suspension this class didn't cause, and
        /// between timer intervals. The suspend and resume branches run only when the state flips,
        /// so each event fires once per transition.
        /// </summary>
        public async Task ProcessAsync(Time currentTime)
        {
            if (siteStatusProvider.Suspended && !_suspended)
            {
                // there is no point in checking to see if the user's network is trusted, if we are forcefully suspended.
                // however, we want to continue checking the network if we are in a 'suspended'-state due to being on a trusted network.
                return;
            }

            if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
            {
                // no need to check so frequently
                return;
            }

            var newAdapterIps = GetValidAdapterIps();

            // An empty scan never replaces the stored set, so a failed or momentarily empty scan
            // raises no event. SetEquals ignores order.
            if (newAdapterIps.Any() &&
                !_adapterIps.SetEquals(newAdapterIps))
            {
                Log.Info($"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\n" +
                         $"After: {string.Join(", ", newAdapterIps)}");
                _adapterIps = newAdapterIps;
                OnIpAddressChange?.Invoke();
            }

            // The timer restarts only after the scan, so the next check comes a full interval from
            // now whatever the result.
            _checkDeviceNetworkRetryTimer.RestartTimer(currentTime);

            var trustedDnsSuffix = tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
            Log.Debug("Checking trusted DNS Suffix '" + trustedDnsSuffix + "'.");
            // Detailed match logging happens only while not suspended, so a device that stays on a
            // trusted network doesn't repeat it every interval.
            var logWhatYouFind = !_suspended; // log once
            if (IsDnsSuffixPresent(trustedDnsSuffix, logWhatYouFind))
            {
                if (_suspended)
                {
                    // already suspended
                    return;
                }

                // DNS suffix match. Don't allow a connection.
                Log.Info("Running on a trusted network. Suspending.");

                // _suspended is set only after the awaited suspend handlers finish.
                await AsyncEvent.InvokeAsync(OnSuspendAsync).ConfigureAwait(false);
                _suspended = true;
            }
            else if (_suspended)
            {
                // resume clients
                Log.Info("Running on an untrusted network. Resuming.");

                OnResume?.Invoke();
                _suspended = false;
            }
        }

        /// <summary>
        /// Any exception while reading or matching suffixes counts as no match, so a device that
        /// can't be checked is treated as untrusted and is resumed if suspended.
        /// </summary>
        private bool IsDnsSuffixPresent([MaybeNull] string trustedDnsSuffix, bool logWhatYouFind)
        {
            try
            {
                string[] dnsSuffixList = systemInformationProvider.GetFilteredDnsSuffixes();
                return dnsSuffixList.ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);

            }
            catch (Exception e)
            {
                var msg = "Error when trying to check if DnsSuffix is set to verify if running in a trusted network. " + e.Message;
                if (msg != _loggedErrorMessage)
                {
                    _loggedErrorMessage = msg;
                    Log.Warn(msg);
                }
                else
                {
                    Log.Debug(msg);
                }

                return false;
            }
        }

        /// <summary>
        /// Runs from NetworkChange.NetworkAddressChanged, on the thread that raises that event
        /// rather than on the ProcessAsync caller's thread.
        /// </summary>
        private void ResetTimer()
        {
            _checkDeviceNetworkRetryTimer.Reset();
            // wait for DHCP refresh
            _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(3);
        }

        /// <summary>
        /// Detaches the OS listener. Without this, the static event keeps this instance reachable.
        /// </summary>
        public void Dispose()
        {
            _networkChangeSubscription?.Dispose();
        }
    }
}
