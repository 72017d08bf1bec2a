/*
 * Runs a VPN device that reaches sites through a proxy engine driven by SdpProxyWrapper calls, and
 * it has no packet path of its own. The constructor creates and configures the proxy handle from
 * the OS proxy settings, then starts a background thread that runs the proxy loop. Deploy stores a
 * deployment and its credentials and calls Redeploy. Redeploy starts one connecting thread per
 * site through ReconnectSite and ConnectSite, waits for a first connection, then pushes DNS and
 * PAC settings. Connected sites are registered with the proxy and kept by name in _vpnProxySites.
 * The proxy calls back through static delegates, and the shared _keepConnecting flag and
 * _vpnDeployment reference end connect retries when Logout or a newer deployment replaces them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;
#pragma warning disable SYSLIB1054

namespace Shared.Proxy;

public class ProxyVpnDevice : IVpnDevice
{
    /// <summary>
    /// Null means nothing is deployed, and SetSiteStatus then returns early. Each ConnectSite
    /// thread compares its own captured copy with this field to notice that a newer deployment has
    /// replaced it.
    /// </summary>
    private VpnDeployment? _vpnDeployment;
    /// <summary>
    /// True while Deploy or Restart is redeploying, and always changed under _redeployLock.
    /// VpnProxySiteClose reads it through IsRedeploying so that closes caused by a redeploy do not
    /// trigger reconnects.
    /// </summary>
    private bool _redeploying = false;
    /// <summary>
    /// Holds the status of each site by id and also serves as the lock for Statuses. Logout takes
    /// this lock before the _vpnProxySites lock, so any new nested locking must keep that order.
    /// </summary>
    private readonly Sites _sites = new Sites();
    /// <summary>
    /// Holds, by site name, only the sites that connected and were registered with the proxy. The
    /// dictionary itself is the lock. GetProxySiteByVpnId scans it to map a proxy gateway id back
    /// to a site.
    /// </summary>
    private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new();
    public string? Ip6 { get => _ip6; }
    public string? Ip4 { get => _ip4; }

    public bool IsRedeploying { get => _redeploying; }
    private readonly object _redeployLock = new object();

    /// <summary>
    /// Handle returned by sdp_proxy_new and passed to every wrapper call. It is released only in
    /// the finalizer.
    /// </summary>
    private readonly IntPtr _proxyPtr;
    private readonly Thread _sdpProxyThread;

    private readonly string _currentPacScript = string.Empty;
    /// <summary>
    /// Last policy PAC script pushed to the proxy, kept so an identical script is not sent again.
    /// It goes back to empty when the policy has no PAC URL.
    /// </summary>
    private string _enforcePacScript = String.Empty;

    /// <summary>
    /// Static so that the static ProxyPacUpdated callback can reach it, and each new instance
    /// overwrites it.
    /// </summary>
    private static IProxyAutoConfig? _proxyAutoConfig;
    private bool _proxyRunning = false;

    string? _jsonDeployment;
    string? _p12;
    string? _ca;
    string? _ip4;
    string? _ip6;
    /// <summary>
    /// Volatile because connect threads and SleepWithCancellation read it while Logout and Redeploy
    /// write it from other threads.
    /// </summary>
    volatile bool _keepConnecting = true;
    /// <summary>
    /// Counts ConnectSite threads still running, changed only with Interlocked. Redeploy stops
    /// waiting once it drops to zero.
    /// </summary>
    int _connectingSites;

    private const string _debugName = "VPN Proxy Device";

    /// <summary>
    /// The delegates live in static readonly fields so they stay reachable while the proxy holds
    /// pointers to them. The callbacks are static and find their device or site through the
    /// GCHandle passed as param.
    /// </summary>
    private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = new SdpProxyWrapper.VpnCtrlCallback(VpnProxySiteHandlerControlPacket);
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = new SdpProxyWrapper.VpnCloseCallback(VpnProxySiteClose);
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = new SdpProxyWrapper.ProxyLogCallback(ProxyLog);
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = new SdpProxyWrapper.ProxyErrorCallback(ProxyError);
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = new SdpProxyWrapper.ProxyPacCallback(ProxyPacUpdated);

    /// <summary>
    /// OS proxy settings captured at construction, after any stale proxy PAC URL is cleared. Logout
    /// restores them unless the policy asks for its PAC URL to persist.
    /// </summary>
    private static OsProxyConfig? _currentOsProxyConfig = null;
    private const string _dnsPolicyFallbackServer = "169.254.254.169"; // ip4 link-local
    /// <summary>
    /// Last non-empty PAC URL reported by the proxy, which Redeploy replays once it has finished
    /// its DNS setup.
    /// </summary>
    private static string _currentPacUrl = string.Empty;
    /// <summary>
    /// While true, ProxyPacUpdated only records the URL and leaves the OS settings alone. Redeploy
    /// sets it around its DNS configuration.
    /// </summary>
    private static bool _proxyPacUpdateDisabled = false;

        /// <summary>
        /// Configures the proxy fully before starting its loop thread. maxListenPorts is passed as
        /// the size of the port range for both the proxy listener and the PAC listener, starting at
        /// listenPort and listenPacScriptPort.
        /// </summary>
        public ProxyVpnDevice(IProxyAutoConfig? proxyAutoConfig = null,
                          string listenHost = "localhost",
                          ushort listenPort = 3128,
                          ushort listenPacScriptPort = 3198,
                          sbyte maxListenPorts = 10)
        {
            // Create a GCHandle so we can pass our this reference in via iparam
            var gch = GCHandle.Alloc(this);

            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();

            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The current Log.Level is passed as an int, and ProxyLog casts reported levels back
            // to LogLevel.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            // The device's handle is passed as the error callback's param, although ProxyError
            // does not use it.
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(gch));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;
            // Falls back to NullProxyAutoConfig when no implementation is given, so the OS config
            // calls below have a target.
            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();

            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();
            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":") &&
                _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {
                _currentOsProxyConfig.AutoConfigUrl = String.Empty;
                _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
            // The PAC script comes from the cleaned-up OS config and is handed to the proxy as its
            // current script.
            _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);
            if  (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }

            if(!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            { // 172.* 10.* 127.* <local>
                // Splits on ';', so "10.*;127.*;<local>" yields three entries. "<local>" is
                // skipped, and each other entry is passed unchanged as a no-proxy regexp.
                string[] noProxies = _currentOsProxyConfig.ProxyOverride.Split(';');
                foreach(string noproxy in noProxies) {
                    if(noproxy != "<local>")
                    {
                        Log.Info("Not using any proxy for hostnames or IPs matching: " + noproxy);
                        SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, noproxy);
                    }
                }
                
            }

            Log.Info("Running Evsatix Sdp Proxy");
            // A background thread, so it does not keep the process alive. SdpProxyLoop blocks in
            // sdp_proxy_run until the proxy stops.
            _sdpProxyThread = new Thread(SdpProxyLoop);
            _sdpProxyThread.IsBackground = true;
            _sdpProxyThread.Start();
        }

        // Callbacks
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            // param is the site's GCHandle allocated in ConnectSite. The len bytes at buf are
            // copied into a new managed array before the site handles the packet.
            var gch = GCHandle.FromIntPtr(param);
            var site = (VpnProxySite)gch.Target!;
            Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");
            var packet = new byte[len];
            Marshal.Copy(buf, packet, 0, len);
            site.HandleControlPacket(packet, len);
        }

        /// <summary>
        /// param is the device's GCHandle from ConnectSite. The gateway id is mapped back to a
        /// registered site. Outside a redeploy, that site is marked Down and reconnected. Closes
        /// for ids no longer in _vpnProxySites, for example after Logout cleared it, are ignored.
        /// </summary>
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            if(param != IntPtr.Zero)
            {
                
                var gch = GCHandle.FromIntPtr(param);
                var proxy = (ProxyVpnDevice)gch.Target!;
                var site = proxy.GetProxySiteByVpnId(id);
                if(!proxy.IsRedeploying)
                {   
                    if(site != null)
                    {
                        Log.Info("Vpn Site '" + site.Name + "' closed. Reconnecting.");
                        proxy.SetSiteStatus(site.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                        proxy.ReconnectSite(site);
                    }
                }
            }
        }

        protected static void ProxyError(string message, IntPtr param)
        {
            // The message is only logged; param is not used.
            Log.Error((_debugName).CreateCallerLog($"Error: {message}"));
        }

        /// <summary>
        /// Maps the proxy's int level onto the matching Log method, and null messages become empty
        /// strings. An unknown level is logged as a warning that includes the message.
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            var lvl = (LogLevel)level;
            switch (lvl)
            {
                case LogLevel.Debug:
                    Log.Debug((_debugName).CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Dump:
                    Log.Dump((_debugName).CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Error:
                    Log.Error((_debugName).CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Fatal:
                    Log.Fatal((_debugName).CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Info:
                    Log.Info((_debugName).CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Trace:
                    Log.Trace((_debugName).CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Warn:
                    Log.Warn((_debugName).CreateCallerLog(message ?? ""));
                    break;
                default:
                    Log.Warn((_debugName).CreateCallerLog($"Invalid Log Level. Message: {message}"));
                    break;
            }
        }

        protected static void ProxyPacUpdated(string pacurl)
        {
            // Empty URLs are ignored. A non-empty URL is always remembered for the replay in
            // Redeploy, but is written to the OS only while updates are enabled. The new
            // OsProxyConfig sets only the PAC fields, so other settings keep their defaults.
            if(!string.IsNullOrEmpty(pacurl))
            {
                _currentPacUrl = pacurl;
                if(!_proxyPacUpdateDisabled)
                {
                    Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                    var newOsProxySettings = new OsProxyConfig();
                    newOsProxySettings.AutoConfigUrl = pacurl;
                    newOsProxySettings.IsAutoConfigUrlEnabled = true;
                    _proxyAutoConfig?.SetOsProxyConfig(newOsProxySettings);
                }
            }
        }

        /// <summary>
        /// Linear scan by ProxySiteId under the dictionary lock; it returns null when no registered
        /// site has that id.
        /// </summary>
        public VpnProxySite? GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (KeyValuePair<string, VpnProxySite> kvp in _vpnProxySites)
                {
                    if (kvp.Value.ProxySiteId == id)
                    {
                        return kvp.Value;
                    }
                }
            }
            return null;
        }

        public event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
        public event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

        /// <summary>
        /// Sites are connected by Deploy and Redeploy, so this entry point has no work.
        /// </summary>
        public void Connect()
        {
            // nothing to do.
        }

        /// <summary>
        /// Packets are accepted and dropped, returning true, because traffic goes through the proxy
        /// rather than this device.
        /// </summary>
        public bool WritePacket(byte[] pkt, int len)
        {
            Log.Info("WritePacket: Do Nothing");
            return true;
        }
        /// <summary>
        /// ConvertToSiteStatus may produce several entries, and each overwrites the status under
        /// its key. The event is raised while the _sites lock is still held, with the device's
        /// current IPv4 and IPv6 addresses.
        /// </summary>
        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode = null)
        {
            if(_vpnDeployment == null)
                return;// race condition... we are shutting down.
            Log.Info($"Update Site Status '{site}' - Status: {status}");
            lock (_sites)
            {
                var siteStatuses = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode, natMode);
                foreach (var kvp in siteStatuses)
                {
                    var siteId = kvp.Key;
                    var siteStatus = kvp.Value;

                    _sites.Statuses[siteId] = siteStatus;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

    /// <summary>
    /// Runs Redeploy(true) on the caller's thread. Because Redeploy waits for a site to connect or
    /// for all connects to end, Deploy blocks until then. Null arguments are logged and ignored.
    /// </summary>
    public void Deploy(string deploymentJson, string p12, string ca)
        {
            if ((deploymentJson == null) || (p12 == null) || (ca == null))
            {
                Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
                return;
            }

            // The first check compares the raw JSON text with the last applied deployment and
            // credentials; the second, after deserializing, compares the deployment objects.
            if ((_vpnDeployment != null) && (deploymentJson == _jsonDeployment) && (p12 == _p12) && (ca == _ca))
            {
                return; // nothing to do. deployment is already applied.
            }

            var newDeployment = Serializer.ToObject<VpnDeployment>(deploymentJson);
            // This second check catches JSON that differs only in text but deserializes to an
            // equal deployment with the same credentials.
            if (newDeployment.Equals(_vpnDeployment) && (p12 == _p12) && (ca == _ca))
            {
                return;
            }
            // The redeploy flag makes VpnProxySiteClose skip reconnects while the old sites are
            // reset, and the finally block clears it even if Redeploy throws.
            lock (_redeployLock)
            {
                _redeploying = true;
            }

            try
            {
                // These fields are set before Redeploy because the ConnectSite threads it starts
                // read the credentials and deployment from them.
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = newDeployment;
                Redeploy(true);
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        /// <summary>
        /// The contract is serialized once just for logging, with token values masked. For example,
        /// "claimsToken":"abc" becomes "claimsToken":"*". What is actually sent is contract.Message
        /// serialized separately. If the send fails, the error event is raised outside the lock.
        /// </summary>
        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            var s = Serializer.ToJson(contract);
            var pattern = "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"";
            var replacement = "\"$1\":\"*\"";
            s = System.Text.RegularExpressions.Regex.Replace(s, pattern, replacement);

            var success = false;
            lock (_vpnProxySites)
            {
                // A site not connected, or gone with a logout, fails the send like a lost tunnel.
                if (_vpnProxySites.TryGetValue(contract.SiteId!, out var site))
                {
                    Log.Debug("SendToServer / " + site.Name + " : " + s);
                    success = site.SendTo(Serializer.ToJson(contract.Message!));
                }
            }

            if (!success)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId!);
            }
        }

        /// <summary>
        /// Parses a reply from a site as JSON and raises OnControlChannelMessageReceived with the
        /// site name.
        /// </summary>
        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);
            var response = Serializer.ToObject<JsonNode>(msg);
            OnControlChannelMessageReceived?.Invoke(site, response);
        }

        /// <summary>
        /// Returns at once if a redeploy is already running. Otherwise it works on a new foreground
        /// thread: Logout(false), which only logs, then a one-second pause, then Redeploy(false),
        /// which keeps the existing site statuses.
        /// </summary>
        public void Restart()
        {
            Log.Info("Restarting connection with all sites");
            lock (_redeployLock)
            {
                if (_redeploying)
                    return;
                _redeploying = true;
            }
            var t = new Thread(() =>
            {
                try
                {
                    Logout(false);
                    Thread.Sleep(1000);
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });
            t.Start();
        }

        /// <summary>
        /// Does real work only when undeploy is true and a deployment exists. It stops connecting,
        /// clears the deployment, credentials and addresses, and unregisters and closes each
        /// registered site. It then marks statuses down, clears them, and sets the OS proxy to
        /// either the persisted policy PAC URL or the settings captured at construction.
        /// </summary>
        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");
            if (undeploy && _vpnDeployment != null)
            {
                var deployment = _vpnDeployment;
                _keepConnecting = false; // first remove sites.
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;

                // The dictionary lock stays held through every per-site 500 ms wait, so a
                // ConnectSite thread about to register a site blocks here and then sees
                // _keepConnecting false.
                lock (_vpnProxySites)
                {
                    Log.Debug("Sites Logout");
                    foreach (var site in deployment?.Sites ?? new List<VpnSite>())
                    {
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            var proxySite = _vpnProxySites[site.Name];
                            if (proxySite != null)
                            {
                                Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                                Thread.Sleep(500);
                                proxySite.Logout();
                                proxySite.CloseTunnel(true);
                            }
                        }
                    }
                }
                // Subscribers get the disconnected statuses once, with null addresses, before the
                // statuses are cleared.
                MarkAllSitesDown();
                lock (_sites)
                {
                    _sites.Statuses.Clear();
                    lock (_vpnProxySites)
                    {
                        _vpnProxySites.Clear();
                    }
                }
                // The deployment captured above is used because _vpnDeployment is already null by
                // now.
                if(deployment.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(deployment.ProxyAutoConfigUrl))
                {
                    Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" + deployment.ProxyAutoConfigUrl + "'");
                    var osProxy = new OsProxyConfig();
                    osProxy.IsAutoConfigUrlEnabled = true;
                    osProxy.AutoConfigUrl = deployment.ProxyAutoConfigUrl;
                    _proxyAutoConfig?.SetOsProxyConfig(osProxy);
                }
                else
                {
                    Log.Info("Restoring OS Proxy Settings.");
                    _proxyAutoConfig!.SetOsProxyConfig(_currentOsProxyConfig!);
                }
            }
            Log.Info("Logout finished");
        }

        /// <summary>
        /// Keeps every site key but clears host, IP and NAT mode, sets the status to "disconnected"
        /// and resets the error, then notifies subscribers under the lock.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var key in _sites.Statuses.Keys)
                {
                    _sites.Statuses[key].Host = null;
                    _sites.Statuses[key].Ip = null;
                    _sites.Statuses[key].NatMode = null;
                    _sites.Statuses[key].Status = "disconnected";
                    _sites.Statuses[key].VpnErrorCode = VpnErrorCode.None;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// Rebuilds the proxy state from _vpnDeployment. It resets statuses, resets registered
        /// sites, starts the connects, waits, then configures DNS servers, search domains and the
        /// DNS rewriter. Last it applies PAC settings. It returns early with no deployment or after
        /// a logout during the wait.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            lock (_sites)
            {
                // newSites true, from Deploy, starts every site of the deployment with a fresh
                // status. Restart passes false and keeps the existing entries.
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (var site in _vpnDeployment!.Sites)
                    {
                        _sites.Statuses[site.Name] = new SiteStatus();
                    }
                }
            }
            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");
            string ip4 = null, ip6 = null;
            // Re-enabled here because a previous Logout cleared it, and ReconnectSite would
            // otherwise start nothing.
            _keepConnecting = true;
            lock (_vpnProxySites)
            {
                // Sites registered by an earlier deployment or connection round are dropped from
                // the proxy before new ones register.
                if (_vpnProxySites.Count > 0)
                {
                    SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                    _vpnProxySites.Clear();
                }
            }
            foreach (var site in _vpnDeployment.Sites)
            {
                if (ip4 == null)
                {
                    ip4 = site.Ip4;
                }
                if (ip6 == null)
                {
                    ip6 = site.Ip6;
                }

                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");

                var proxySite = new VpnProxySite(site, this);
                ReconnectSite(proxySite);
                _ip4 = ip4;
                _ip6 = ip6;
            }
            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            // Blocks OS PAC updates from proxy callbacks until the DNS setup below is done; the
            // URL is still recorded.
            _proxyPacUpdateDisabled = true;

            bool isSiteCollectionEmpty = true;
            // Waits until at least one site has connected, every connect has ended (no sites, or
            // all given up) or a logout has stopped connecting.
            do
            {
                // The loop body always runs once, so Redeploy waits at least 500 ms. ReconnectSite
                // raises _connectingSites before starting a thread, so the count is already above
                // zero on the first check when any site was started.
                lock (_vpnProxySites)
                {
                    isSiteCollectionEmpty = (_vpnProxySites.Count == 0);
                }
                Thread.Sleep(500);
            } while (isSiteCollectionEmpty && _keepConnecting && _connectingSites > 0);
            if (!_keepConnecting)
            {
                return; // logged out while the sites were connecting
            }

            bool bHasDefaultDNSServer = false;
            bool bHasSearchDomains = false;
            bool bHasDNSServerConfigInForSearchDomain = false;

            List<string> defaultDNSServers = new List<string>();
            List<string> unqualifedNameResolutionDomains = new List<string>();

            // Only entries without ':' (IPv4) are added, and only when some site provided an IPv4
            // address; IPv6 servers are skipped.
            foreach (string strDNSServer in _vpnDeployment.DnsServers ?? new List<string>())
            {
                if (strDNSServer.IndexOf(":") == -1)
                {
                    if (_ip4 != null)
                    {
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, strDNSServer);
                        defaultDNSServers.Add(strDNSServer);
                        Log.Info("Default DNS Server: " + strDNSServer);
                    }
                }
            }

            foreach (string strDomain in _vpnDeployment.SearchDomains ?? new List<string>())
            {
                string strRewriteServer = String.Empty;
                string strDomainName = strDomain;

                if (strDomain.StartsWith("dns.server."))
                {
                    bHasDNSServerConfigInForSearchDomain = true;
                    int prefixLen = "dns.server.".Length;

                    if (strDomain.IndexOf(":", prefixLen) == -1)
                    { // ipv4 server in domain setting
                        int dotCount = 0;
                        int dotPos = prefixLen;
                        while (dotCount < 4 && (dotPos = strDomain.IndexOf('.', dotPos + 1)) != -1)
                            dotCount++;

                        strDomainName = strDomain.Substring(dotPos + 1);
                        strRewriteServer = strDomain.Substring(prefixLen, dotPos - prefixLen);

                        unqualifedNameResolutionDomains.Add(strDomain);
                    }
                    else
                    { // ipv6 server in domain setting
                        // For IPv6, the first dot after the prefix splits server from domain. For
                        // example, "dns.server.fd00::53.corp" gives server "fd00::53" and domain
                        // "corp". With no dot, the entry is skipped with a warning.
                        var ipv6DotPos = strDomain.IndexOf('.', prefixLen);
                        if (ipv6DotPos != -1)
                        {
                            strDomainName = strDomain.Substring(ipv6DotPos + 1);
                            strRewriteServer = strDomain.Substring(prefixLen, ipv6DotPos - prefixLen);

                            unqualifedNameResolutionDomains.Add(strDomain);
                        }
                        else
                        {
                            strDomainName = string.Empty;
                            Log.Warn("Invalid DNS Search Domain: " + strDomain);
                        }


                    }
                }

                // With a server, the domain "default" adds that server as a default DNS server and
                // "nxdomain" is skipped. Any other domain becomes a search domain, and plain
                // entries without the prefix have no server, so "default" alone is just a search
                // domain.
                if (strDomainName != string.Empty)
                {
                    if ((strDomainName == "default") && (strRewriteServer != string.Empty))
                    {
                        Log.Info("Found special DNS domain .default");
                        Log.Info("Default DNS Server: " + strRewriteServer);
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, strRewriteServer);
                        defaultDNSServers.Add(strRewriteServer);
                    }
                    else if ((strDomainName == "nxdomain") && (strRewriteServer != string.Empty))
                    {
                        Log.Info("Skipping special DNS domain .nxdomain");
                    }
                    else
                    {
                        bHasSearchDomains = true;
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, strDomainName);
                        if (strRewriteServer != string.Empty)
                        {
                            Log.Info("DNS Server " + strRewriteServer + " will be used for Domain: " + strDomainName);

                        }
                        else
                        {
                            Log.Info("DNS Domain " + strDomainName + " added");
                        }
                    }
                }
            }
            // The link-local fallback is added only when search domains exist, no default server
            // was found and an IPv4 address is present.
            if((defaultDNSServers.Count == 0) & bHasSearchDomains)
            {
                if (_ip4 != null)
                {  
                    Log.Info("No default DNS Server configured. Using fallback DNS Server: " + _dnsPolicyFallbackServer);
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
                    defaultDNSServers.Add(_dnsPolicyFallbackServer);
                }
            }
            string strDefaultDnsServers = string.Join(",", defaultDNSServers);
            string strUnqualifiedNameResolutionDomains = string.Join(",", unqualifedNameResolutionDomains);
            if (bHasDNSServerConfigInForSearchDomain)
            {
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, strDefaultDnsServers, strUnqualifiedNameResolutionDomains);
            }
            // Updates are enabled again and the last recorded PAC URL is applied now; an empty one
            // is ignored by ProxyPacUpdated.
            _proxyPacUpdateDisabled = false;
            ProxyPacUpdated(_currentPacUrl);

            // A policy PAC URL has its script fetched through GetProxyAutoConfigScript. The script
            // is pushed to the proxy only when it differs from the last one pushed.
            if(!String.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
            {
                Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
                var osProxyConfig = new OsProxyConfig();
                osProxyConfig.IsAutoConfigUrlEnabled = true;
                osProxyConfig.AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl;
                string strPacScript = osProxyConfig.GetProxyAutoConfigScript();
                Log.Debug("Pac File Content " + strPacScript);
                if(_enforcePacScript != strPacScript)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, strPacScript);
                    _enforcePacScript = strPacScript;
                }
            } else { _enforcePacScript = String.Empty;}
        }

        /// <summary>
        /// Does nothing once connecting is stopped. A ProxySiteId other than -1 marks a registered
        /// site, which is unregistered, given 500 ms, reset to -1 and has its tunnel closed before
        /// connecting again.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {
            if (!_keepConnecting)
            {
                return; // connection dropped. use needs to reconnect.
            }
            if (site.ProxySiteId != -1)
            {
                // cleanup present connection
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);

                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info($"Reconnecting to Site: '{site.Name}'");
            }

            // The counter rises before the thread starts so that Redeploy's wait cannot miss a
            // connect that has not begun. The thread lowers it when ConnectSite returns, whatever
            // the outcome.
            Interlocked.Increment(ref _connectingSites);
            var thr = new Thread(() => { ConnectSite(site); Interlocked.Decrement(ref _connectingSites); });
            thr.IsBackground = true;
            thr.Start();
            Thread.Sleep(50);
        }

        private void ConnectSite(VpnProxySite site)
        {
            // The deployment and credentials are read once into locals, so a Logout that nulls the
            // fields mid-connect does not change what this thread uses.
            var deployment = _vpnDeployment;
            if (deployment == null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;// user was unploaded before site was deployed
            }
            
            var p12 = _p12;
            var ca = _ca;

            if(p12 == null || ca == null)
            {
                Log.Info("Credentials cleared. Aborting connection to site " + site.Name);
                return;// user was unploaded before site was deployed
            }
            int sslcert_err_count = 0;
            // A logout or a newer deployment ends the retries of this deployment's site.
            while (_keepConnecting && deployment == _vpnDeployment)
            {
                var err = site.Connect(p12, ca);
                if (err == VpnErrorCode.None)
                {
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                    // One handle for the site goes to the control callback and one for the device
                    // goes to the close callback; VpnProxySiteHandlerControlPacket and
                    // VpnProxySiteClose resolve them.
                    var siteGCHandle = GCHandle.Alloc(site);
                    var gch = GCHandle.Alloc(this);

                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr, site.Name ?? "", site.Ip4 ?? "", site.Ip6 ?? "", site.Tunnel,
                        vpnCtrlCallback, GCHandle.ToIntPtr(siteGCHandle), vpnCloseCallback, GCHandle.ToIntPtr(gch));
                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");
                    // Checking under the dictionary lock pairs with Logout. Logout clears
                    // _keepConnecting before taking this lock, so a site registered after Logout's
                    // pass is removed here.
                    lock (_vpnProxySites)
                    {
                        // Logged out or redeployed while connecting: the site is taken out again.
                        if (!_keepConnecting || deployment != _vpnDeployment)
                        {
                            Log.Info("Deployment had been aborted. Unregistering site '" + site.Name + "' from SdpProxy");
                            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                            site.CloseTunnel(false);
                            return;
                        }
                        _vpnProxySites[site.Name!] = site;
                    }

                    Log.Info("Registering routes for '" + site.Name + "'");
                    foreach (var route in site.Routes)
                    {
                        var routeIp = route.Split('/');
                        if ((routeIp[0].IndexOf(":") == -1 && site.Ip4 != null) || (routeIp[0].IndexOf(":") != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }

                    }
                    foreach (var route in site.ExcludedRoutes)
                    {
                        var routeIp = route.Split('/');
                        if ((routeIp[0].IndexOf(":") == -1 && site.Ip4 != null) || (routeIp[0].IndexOf(":") != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
                        }

                        
                    }
                    foreach (var route in site.DynamicRoutes)
                    {
                        var routeIp = route.Split('/');
                        if ((routeIp[0].IndexOf(":") == -1 && site.Ip4 != null) || (routeIp[0].IndexOf(":") != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                        }

                    }
                    return;
                }
                else
                {
                    // Certificate errors are retried after 5 s while the count is at most 5, so
                    // the sixth one marks the site Down with that error and gives up; other
                    // failures in between do not reset the count. Any other error is retried every
                    // 2 s with no limit. Each wait ends early on logout.
                    switch (err)
                    {
                        case VpnErrorCode.BadClientCertificate:
                        case VpnErrorCode.BadServerCertificate:
                        case VpnErrorCode.BadCACertificate:
                        case VpnErrorCode.ServerNameError:
                        case VpnErrorCode.CrlMissing:
                        case VpnErrorCode.CrlCertRevoked:
                            sslcert_err_count++;

                            if (sslcert_err_count <= 5)
                            {
                                Log.Warn($"SSL Error ({err}) while connecting with site. Certificate errors can be caused by expired certificates, clock skew or network issues. Retrying connection. Attempt {sslcert_err_count}/{5}");
                                if (!SleepWithCancellation(5000))
                                    return;
                            }
                            else
                            {
                                Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                                SetSiteStatus(site.Name!, null, null, null, VpnSiteStatus.Down, err);
                                return;
                            }
                            break;
                        default:
                            if (!SleepWithCancellation(2000))
                                return;
                            break;
                    }
                }
            }
        }

        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var split = route.Split('/');
                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, split[0], split[1], siteId);
            }
        }

        /// <summary>
        /// Same "address/prefix" split as AddSiteRoute, but the route is registered as excluded for
        /// the site.
        /// </summary>
        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var split = route.Split('/');
                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, split[0], split[1], siteId);
            }
        }

        /// <summary>
        /// Removes a route added through AddSiteRoute, using the same split.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var split = route.Split('/');
                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, split[0], split[1], siteId);
            }
        }

        /// <summary>
        /// Removes an excluded route added through AddSiteExcludedRoute, using the same split.
        /// </summary>
        public void RemoveSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var split = route.Split('/');
                Log.Debug($"Removing Excluded route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, split[0], split[1], siteId);
            }
        }

        /// <summary>
        /// _proxyRunning is true while sdp_proxy_run blocks, which tells the finalizer that the
        /// loop needs stopping. A nonzero return throws on this thread and leaves the flag set.
        /// </summary>
        private void SdpProxyLoop()
        {
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero)
            {
                int ret = SdpProxyWrapper.sdp_proxy_run(_proxyPtr);
                if (ret != 0)
                {
                    throw new ApplicationException("SdpProxy Aborted!");
                }
            }
            _proxyRunning = false;
        }

        /// <summary>
        /// Only while the loop is running does the finalizer stop it, join its thread and then free
        /// the handle, so the handle is not freed under a running loop.
        /// </summary>
        ~ProxyVpnDevice()
        {
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);

                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        /// <summary>
        /// uses Thread.Sleep but cancels sleep if _keepConnecting = false
        /// </summary>
        /// <param name="milliseconds"></param>
        /// <returns>false if sleep has been canceled</returns>
        private bool SleepWithCancellation(int milliseconds)
        {
            // Sleeps in slices of at most 100 ms, so 250 ms becomes 100, 100 and 50. A logout is
            // therefore noticed within about 100 ms.
            while (milliseconds > 0 && _keepConnecting)
            {
                int sleepTime = Math.Min(100, milliseconds);
                Thread.Sleep(sleepTime);
                milliseconds -= sleepTime;
            }
            return _keepConnecting;
        }

}
