// Stands in for the native SDP proxy library (sdp_proxy_*): keeps its gateways, routes, DNS and PAC settings, reads each tunnel and hands control packets to the registered callbacks.
using System.Runtime.InteropServices;
using Shared.Debug;
using Shared.Ssl;

namespace Shared.Proxy;

public static class SdpProxyWrapper
{
    public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);
    public delegate void VpnCloseCallback(long id, IntPtr param);
    public delegate void ProxyLogCallback(string message, int level);
    public delegate void ProxyErrorCallback(string message, IntPtr param);
    public delegate void ProxyPacCallback(string pacurl);

    private const byte VpnTypeCtrl = 250;

    public record Gateway(string Name, string Ip4, string Ip6, uint Tunnel);

    public record Route(string Address, string Prefix, long Gateway);

    public class Proxy
    {
        public string ListenHost { get; internal set; }
        public ushort ListenPort { get; internal set; }
        public string PacListenHost { get; internal set; }
        public ushort PacListenPort { get; internal set; }
        public sbyte MaxListenPorts { get; internal set; }
        public string DefaultProxy { get; internal set; }
        public string CurrentPacScript { get; internal set; }
        public string DnsRewriterDefaultServers { get; internal set; }
        public string DnsRewriterDomains { get; internal set; }
        public List<string> NoProxy { get; } = new();
        public List<string> DnsServers { get; } = new();
        public List<string> DnsSearchDomains { get; } = new();
        public List<Route> Routes { get; } = new();
        public List<Route> ExcludedRoutes { get; } = new();
        public Dictionary<long, Gateway> Gateways { get; } = new();
        internal ProxyLogCallback LogCallback;
        internal int LogLevel;
        internal ProxyErrorCallback ErrorCallback;
        internal IntPtr ErrorParam;
        internal ProxyPacCallback PacCallback;
        internal long NextId;
        internal readonly ManualResetEventSlim Stopped = new();

        internal void Log(LogLevel level, string message)
        {
            if ((int)level >= LogLevel)
                LogCallback?.Invoke(message, (int)level);
        }
    }

    public static Proxy Of(IntPtr proxy) => (Proxy)GCHandle.FromIntPtr(proxy).Target!;

    public static IntPtr sdp_proxy_new() => GCHandle.ToIntPtr(GCHandle.Alloc(new Proxy()));

    public static void sdp_proxy_free(IntPtr proxy) => GCHandle.FromIntPtr(proxy).Free();

    public static int sdp_proxy_run(IntPtr proxy)
    {
        Of(proxy).Stopped.Wait();
        return 0;
    }

    public static void sdp_proxy_stop(IntPtr proxy) => Of(proxy).Stopped.Set();

    public static void sdp_proxy_set_listen_host(IntPtr proxy, string host) => Of(proxy).ListenHost = host;

    public static void sdp_proxy_set_pac_listen_host(IntPtr proxy, string host) => Of(proxy).PacListenHost = host;

    public static void sdp_proxy_set_listen_port_range(IntPtr proxy, ushort port, sbyte count)
    {
        Of(proxy).ListenPort = port;
        Of(proxy).MaxListenPorts = count;
    }

    public static void sdp_proxy_set_pac_listen_port_range(IntPtr proxy, ushort port, sbyte count) => Of(proxy).PacListenPort = port;

    public static void sdp_proxy_set_logcallback(IntPtr proxy, ProxyLogCallback callback, int level)
    {
        Of(proxy).LogCallback = callback;
        Of(proxy).LogLevel = level;
    }

    public static void sdp_proxy_set_errorcallback(IntPtr proxy, ProxyErrorCallback callback, IntPtr param)
    {
        Of(proxy).ErrorCallback = callback;
        Of(proxy).ErrorParam = param;
    }

    public static void sdp_proxy_set_paccallback(IntPtr proxy, ProxyPacCallback callback) => Of(proxy).PacCallback = callback;

    public static void sdp_proxy_set_current_pac_script(IntPtr proxy, string script) => Of(proxy).CurrentPacScript = script;

    public static void sdp_proxy_update_current_pac_script(IntPtr proxy, string script) => Of(proxy).CurrentPacScript = script;

    public static void sdp_proxy_set_default_proxy(IntPtr proxy, string hostAndPort) => Of(proxy).DefaultProxy = hostAndPort;

    public static void sdp_proxy_add_noproxy_regexp(IntPtr proxy, string pattern) => Of(proxy).NoProxy.Add(pattern);

    public static void sdp_proxy_add_dns_server(IntPtr proxy, string server)
    {
        lock (Of(proxy)) Of(proxy).DnsServers.Add(server);
    }

    public static void sdp_proxy_add_dns_search_domain(IntPtr proxy, string domain)
    {
        lock (Of(proxy)) Of(proxy).DnsSearchDomains.Add(domain);
    }

    public static void sdp_proxy_setup_dns_rewriter(IntPtr proxy, string defaultServers, string domains)
    {
        Of(proxy).DnsRewriterDefaultServers = defaultServers;
        Of(proxy).DnsRewriterDomains = domains;
    }

    public static void sdp_proxy_add_route(IntPtr proxy, string address, string prefix, long gateway)
    {
        lock (Of(proxy)) Of(proxy).Routes.Add(new Route(address, prefix, gateway));
    }

    public static void sdp_proxy_del_route(IntPtr proxy, string address, string prefix, long gateway)
    {
        lock (Of(proxy)) Of(proxy).Routes.Remove(new Route(address, prefix, gateway));
    }

    public static void sdp_proxy_add_excluded_route(IntPtr proxy, string address, string prefix, long gateway)
    {
        lock (Of(proxy)) Of(proxy).ExcludedRoutes.Add(new Route(address, prefix, gateway));
    }

    public static void sdp_proxy_del_excluded_route(IntPtr proxy, string address, string prefix, long gateway)
    {
        lock (Of(proxy)) Of(proxy).ExcludedRoutes.Remove(new Route(address, prefix, gateway));
    }

    /// <summary>
    /// Registers a connected tunnel and starts reading it: control packets go to ctrlCallback, and
    /// closeCallback is called when the tunnel ends while the gateway is still registered.
    /// </summary>
    public static long sdp_proxy_add_gateway(IntPtr proxy, string name, string ip4, string ip6, uint tunnel,
        VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam)
    {
        var state = Of(proxy);
        long id;
        lock (state)
        {
            id = ++state.NextId;
            state.Gateways[id] = new Gateway(name, ip4, ip6, tunnel);
        }
        state.Log(LogLevel.Info, $"Gateway {id} '{name}' added");
        new Thread(() => ReadTunnel(state, id, tunnel, ctrlCallback, ctrlParam, closeCallback, closeParam)) { IsBackground = true }.Start();
        return id;
    }

    public static void sdp_proxy_del_gateway(IntPtr proxy, long id)
    {
        var state = Of(proxy);
        lock (state)
        {
            state.Gateways.Remove(id);
            state.Routes.RemoveAll(r => r.Gateway == id);
            state.ExcludedRoutes.RemoveAll(r => r.Gateway == id);
        }
        state.Log(LogLevel.Info, $"Gateway {id} removed");
    }

    /// <summary>
    /// Drops every gateway, closing its tunnel, and the routes and DNS settings.
    /// </summary>
    public static void sdp_proxy_reset(IntPtr proxy)
    {
        var state = Of(proxy);
        lock (state)
        {
            foreach (var gateway in state.Gateways.Values)
                SslWrapper.shim_disconnect(gateway.Tunnel);
            state.Gateways.Clear();
            state.Routes.Clear();
            state.ExcludedRoutes.Clear();
            state.DnsServers.Clear();
            state.DnsSearchDomains.Clear();
            state.DnsRewriterDefaultServers = state.DnsRewriterDomains = null;
        }
    }

    private static bool IsRegistered(Proxy state, long id, uint tunnel)
    {
        lock (state)
            return state.Gateways.TryGetValue(id, out var gateway) && gateway.Tunnel == tunnel;
    }

    private static void ReadTunnel(Proxy state, long id, uint tunnel,
        VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam)
    {
        byte[] packet;
        while ((packet = SslWrapper.shim_read(tunnel)) != null)
        {
            if (packet[0] != VpnTypeCtrl || !IsRegistered(state, id, tunnel))
                continue;
            var pinned = GCHandle.Alloc(packet, GCHandleType.Pinned);
            try
            {
                ctrlCallback(id, pinned.AddrOfPinnedObject(), packet.Length, ctrlParam);
            }
            catch (Exception e)
            {
                state.ErrorCallback?.Invoke($"Control packet of gateway {id} failed: {e.Message}", state.ErrorParam);
            }
            finally
            {
                pinned.Free();
            }
        }
        if (IsRegistered(state, id, tunnel))
        {
            state.Log(LogLevel.Info, $"Tunnel of gateway {id} ended");
            closeCallback(id, closeParam);
        }
    }
}
