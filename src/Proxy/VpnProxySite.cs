/*
 * Keeps one VPN site's tunnel: it picks a gateway, opens and closes the tunnel through SslWrapper,
 * and handles the control messages the gateway sends back. Connect chooses a gateway with
 * PickGateway, resolves it with Lookup and records it in _currentVpnGateway; HandleControlPacket,
 * CheckAppHealth and SendTo all rely on that field, so Connect must run first. Incoming control
 * messages are checked, decompressed when zlib-packed, joined back from fragments, and then passed
 * on to the ProxyVpnDevice as site status, JSON-RPC text, dynamic route changes or a reconnect
 * request. SendTo goes the other way: it wraps JSON text in a control message, compresses it when
 * that helps, and splits it into fragments when it is too large for one message.
 */
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility.Url;
using Shared.Utility.Version;
using Shared.Vpn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;

namespace Shared.Proxy
{

    public class VpnProxySite
    {
        private const string _debugName = "VPN Proxy Site";


#region ReceiveController

        /// <summary>
        /// A control message starts with four bytes: type, subtype (read from packet[1]), and a
        /// two-byte big-endian length of the data that follows.
        /// </summary>
        const int CTRL_MSG_HDR_SIZE = 4;
        /// <summary>
        /// JSON-RPC, route and app-health data begin with one compression byte that holds
        /// Uncompressed or ZlibCompression.
        /// </summary>
        const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// A fragment header is subtype, compression, and a four-byte big-endian count of payload
        /// bytes still to come after this fragment.
        /// </summary>
        const int CTRL_FRAGMENT_HDR_SIZE = 6;
        /// <summary>
        /// SendTo uses this as the size limit when the current gateway speaks DTLS.
        /// </summary>
        const int TLS_RECORD_SIZE = 16384;

        /// <summary>
        /// This works out to 65539 - 4 - 6 = 65529 payload bytes per fragment, so the length field
        /// (chunk + 6) never goes above 65535 and fits in two bytes.
        /// </summary>
        const int MAX_FRAGMENT_DATA_LEN = MAX_PACKET_SIZE - CTRL_MSG_HDR_SIZE - CTRL_FRAGMENT_HDR_SIZE;

        /// <summary>
        /// The largest data length a two-byte length field can hold, plus the header. SendTo sizes
        /// its fragment buffer with it.
        /// </summary>
        const int MAX_PACKET_SIZE = 65535 + CTRL_MSG_HDR_SIZE;


        const byte VpnTypeCtrl                = 250;
        const byte VpnSubTypeReady            = 0;
        const byte VpnSubTypeStatistics       = 1;
        const byte VpnSubTypePing             = 2;
        const byte VpnSubTypePong             = 3;
        const byte VpnSubTypeRulesInPlace     = 4;
        const byte VpnSubTypeRoutes           = 5;
        const byte VpnSubTypeIpStates         = 6;
        const byte VpnSubTypeJsonRpc          = 7;
        const byte VpnSubTypeFragment         = 8;
        const byte VpnSubTypeAppHealth        = 9;
        const byte VpnSubTypeExcludedRoutes   = 10;

        const byte Uncompressed = 0x00;
        const byte ZlibCompression = 0x02;

        const byte IpRouteInet4 = 0x04;
        const byte IpRouteInet6 = 0x06;

        /// <summary>
        /// Handle returned by shim_connect. 0 means no tunnel is open, and Connect, CloseTunnel and
        /// Logout test for that value.
        /// </summary>
        uint _tunnel;
        /// <summary>
        /// Set by Connect. READY, AppHealth and CheckAppHealth read it, and SendTo reads its
        /// Protocol.
        /// </summary>
        VpnGateway _currentVpnGateway;
        /// <summary>
        /// Empty when the gateway's Hostname is already an IP literal; otherwise it holds the
        /// hostname that was passed to shim_connect.
        /// </summary>
        string _currentHost;
        string _currentIP;
        string _natMode;
        bool _tunnelRulesReady;
        /// <summary>
        /// Reassembly state for fragmented control messages. fragmentPacketPos counts payload bytes
        /// received so far, and 0 means no message is being assembled. Every error path resets it
        /// to 0 and drops the buffer.
        /// </summary>
        byte[] fragmentPacket;
        uint fragmentPacketPos;
        uint fragmentTotalLength;
        byte fragmentSubtype;
        byte fragmentCompression;
        /// <summary>
        /// The latest route sets taken from ROUTES and EXCLUDED_ROUTES messages.
        /// UpdateDynamicRoutes compares new sets against these and then replaces them.
        /// </summary>
        List<string> _dynamicRoutes;
        List<string> _dynamicExcludedRoutes;

        /// <summary>
        /// Copies the site's configuration. ProxySiteId stays -1 until a caller assigns it, and
        /// that value is passed to the device when routes change.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            _vpnDevice = vpn;

            _tunnel = 0;
            _tunnelRulesReady = false;

            fragmentPacketPos = 0;
            fragmentTotalLength = 0;
            fragmentSubtype = 0;
            fragmentCompression = 0;

            _dynamicRoutes = new List<string>();
            _dynamicExcludedRoutes = new List<string>();

            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            ConnectionBrokers = site.ConnectionBrokers;
            ProxySiteId = -1;
        }

        /// <summary>
        /// UpdateDynamicRoutes replaces this list with a new instance, so a reference taken earlier
        /// does not see later updates.
        /// </summary>
        public List<string> DynamicRoutes
        {
            get
            {
                return _dynamicRoutes;
            }
        }

        public List<string> DynamicExcludedRoutes
        {
            get
            {
                return _dynamicExcludedRoutes;
            }
        }

        [JsonPropertyName("Name")]
        public string Name { get; set; }

        /// <summary>
        /// These properties are left out of JSON output while they are null.
        /// </summary>
        [JsonPropertyName("Ip4"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip4 { get; set; }

        [JsonPropertyName("Ip6"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip6 { get; set; }

        [JsonPropertyName("Routes")]
        public List<string> Routes { get; set; }

        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; set; }

        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }

        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode SpaConfigWithMode { get; set; }

        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }

        [JsonPropertyName("ConnectionBrokers"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string ConnectionBrokers { get; set; }

        [JsonPropertyName("ProxySiteId")]
        public long ProxySiteId { get; set; }

        private ProxyVpnDevice _vpnDevice;

        public uint Tunnel {
            get
            {
                return _tunnel;
            }
        }

        /// <summary>
        /// A host that parses as an IP address is returned unchanged. A name is resolved through
        /// DNSLookup, and one of the returned addresses is picked at random, which spreads
        /// connections across them. Socket and IO failures are logged and give an empty string,
        /// which Connect then passes on as the IP.
        /// </summary>
        private string Lookup(string host)
        {
            IPAddress address;
            string h;
            if (IPAddress.TryParse(host, out address))
            {
                h = host;
            }
            else
            {
                try
                {
                    DNSLookup.Resolve(host, 10, out var r);
                    Random random = new Random();
                    h = r.AddressList[random.Next(0, r.AddressList.Length)].ToString();
                }
                catch (SocketException ex)
                {
                    SslWrapper.shim_log_device("lookup of " + host + " failed: " + ex.Message);
                    h = "";
                }
                catch (AggregateException ex)
                {
                    // Handle swallows the aggregate only when every inner exception is a
                    // SocketException. Any other inner exception is thrown again, inside a new
                    // AggregateException.
                    ex.Handle((e) =>
                    {
                        if (e is SocketException)
                        {
                            SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                            return true;
                        }

                        return false;
                    });
                    h = "";
                }
                catch (System.IO.IOException ex)
                {
                    SslWrapper.shim_log_device("lookup of " + host + " failed: " + ex.Message);
                    h = "";
                }
            }

            return h;
        }

        /// <summary>
        /// Gateways must not be empty, because Min throws on an empty sequence. The pick is
        /// weighted and random among gateways that have not been marked dead in the last 30 seconds
        /// and that report the fewest unhealthy apps. For example, weights 1 and 3 give a total of
        /// 4 and a choice in 0..3: choice 0 returns the first gateway, and 1..3 return the second.
        /// </summary>
        private VpnGateway PickGateway()
        {
            // The minimum is taken over all gateways, dead ones included, so a recently dead
            // gateway with fewer unhealthy apps can leave every live gateway filtered out.
            var fewestUnhealthyApps = Gateways.Min(gw => gw.AppsUnhealthy);
            int totalWeight = 0;

            foreach (var gw in Gateways)
            {
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30)
                    continue;

                if (gw.AppsUnhealthy > fewestUnhealthyApps)
                    continue;

                totalWeight += gw.Weight;
            }

            // The second pass must skip exactly the gateways the first pass skipped. Otherwise the
            // running weight would not line up with choice.
            if (totalWeight > 0)
            {
                Random random = new Random();
                int choice = random.Next(0, totalWeight);
                totalWeight = 0;

                foreach (var gw in Gateways)
                {
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30)
                        continue;

                    if (gw.AppsUnhealthy > fewestUnhealthyApps)
                        continue;

                    totalWeight += gw.Weight;

                    if (totalWeight > choice)
                        return gw;
                }
            }

            // Fallbacks used when no gateway has positive weight. First comes any gateway never
            // marked dead. Then, if some gateway reports zero unhealthy apps, the one that died
            // longest ago; otherwise the one with the fewest unhealthy apps. In both aggregates a
            // tie keeps the earlier gateway.
            foreach (var gw in Gateways)
                if (gw.DeadAt == DateTime.MinValue)
                    return gw;

            if (fewestUnhealthyApps == 0)
                return Gateways.Aggregate((VpnGateway)null, (best, next) => best != null && best.DeadAt <= next.DeadAt ? best : next, best => best);

            return Gateways.Aggregate((VpnGateway)null, (best, next) => best != null && best.AppsUnhealthy <= next.AppsUnhealthy ? best : next, best => best);
        }

        /// <summary>
        /// Resetting the chosen gateway's health and dead time first means a failure below stamps a
        /// fresh DeadAt. That makes PickGateway skip this gateway for the next 30 seconds. The
        /// error code is returned whether the connection worked or not.
        /// </summary>
        public VpnErrorCode Connect(string p12, string ca)
        {
            _currentVpnGateway = PickGateway();
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;
            _currentIP = Lookup(_currentVpnGateway.Hostname);
            // An empty host together with an IP means the gateway was given as a literal address.
            // If Lookup failed, the IP is empty and the hostname is kept.
            _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";

            Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

            _natMode = null;

            _tunnel = SslWrapper.shim_connect(
               Name,
               _currentHost,
               _currentIP,
               _currentVpnGateway.Port,
               30 /* Initial connection timeout */,
               true /* Long connection timeout */,
               _currentVpnGateway.Protocol.Equals("dtls"),
               _currentVpnGateway.Protocol.Equals("quic"),
               p12,
               ca,
               SpaConfigWithMode?.Mode.ToLower(),
               SpaConfigWithMode?.Name,
               SpaConfigWithMode?.Key,
               null,
               ApplicationVersion.Current().Version,
               ConnectionBrokers,
               out var vpe);

            // A nonzero handle can still come back with an error code. In that case the handle is
            // disconnected here, so _tunnel ends up 0 on every failure.
            if (_tunnel == 0 || vpe.VpnErrorCode != VpnErrorCode.None)
            {
                _currentVpnGateway.DeadAt = DateTime.Now;
                _natMode = null;
                _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, vpe.VpnErrorCode, null);
                Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {vpe.ToLogString()}"));

                if (_tunnel != 0)
                {
                    SslWrapper.shim_disconnect(_tunnel);
                    _tunnel = 0;
                }
            }
            else
            {
                // The NAT mode is read from the open tunnel. It is reported now with Connected
                // status and again later with Up status when READY arrives.
                _natMode = SslWrapper.shim_get_nat_mode(_tunnel);
                _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None, _natMode);
                Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
            }

            return vpe.VpnErrorCode;
        }

        /// <summary>
        /// Only logs. It does not close the tunnel; CloseTunnel does that.
        /// </summary>
        public void Logout()
        {
            if (_tunnel != 0)
            {
                Log.Info(_debugName.CreateCallerLog("Logging out from Site '" + Name + "'"));
            }
        }

        /// <summary>
        /// Pass sendStatus false to close the tunnel without reporting the site as Down to the
        /// device.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                _natMode = null;
                _vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None, null);
            }

            _tunnelRulesReady = false;

            if (_tunnel != 0)
            {
                Log.Info(_debugName.CreateCallerLog("Closing VpnTunnel from Site '" + Name + "'"));
                // The handle is copied and the field zeroed before disconnecting, so _tunnel
                // already reads 0 while shim_disconnect runs.
                uint tunnel = _tunnel;
                _tunnel = 0;
                SslWrapper.shim_disconnect(tunnel);
                _natMode = null;
            }
        }

        private static bool IsIP4Routeable(byte[] addr)
        {
            return (addr[0] != 00 && addr[0] != 0x7f) &&
                   (addr[0] != 0xFF || addr[1] != 0xFF || addr[2] != 0xFF || addr[3] != 0xFF) &&
                   (addr[0] & 0xF0) != 0xE0 &&
                   (addr[0] != 0xA9 || addr[1] != 0xFE);
        }

        /// <summary>
        /// Rejects multicast (first byte FF), link-local (fe80::/10), addresses whose first two
        /// bytes are 20 01 or 20 02, the all-zero address and ::1.
        /// </summary>
        private static bool IsIP6Routeable(byte[] addr)
        {
            if (addr[0] == 0xFF ||
                (addr[0] == 0xFE && (addr[1] & 0xC0) == 0x80) ||
                (addr[0] == 0x20 && (addr[1] == 1 || addr[1] == 2)))
            {
                return false;
            }

            // After the loop, i is the index of the first nonzero byte, or 16 if every byte is
            // zero. i == 15 with a last byte of 1 identifies ::1.
            int i;
            for (i = 0; i < 16; i++)
            {
                if (addr[i] != 0)
                {
                    break;
                }
            }

            if (i == 16 || (i == 15 && addr[15] == 1))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// len counts the valid bytes in packet, including the four-byte header; packet[0] is not
        /// checked here. With checkHeader, the two-byte length field must equal len - 4 exactly, or
        /// the message is dropped. Otherwise the data length is taken from len.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE) { return; }

            int datalen;
            if (checkHeader)
            {
                datalen = packet[2] * 256 + packet[3];

                if (CTRL_MSG_HDR_SIZE + datalen != len)
                {
                    Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                    return;
                }
            }
            else
            {
                datalen = len - CTRL_MSG_HDR_SIZE;
            }

            switch (packet[1]) // subtype encoded in packet[1]
            {
                case VpnSubTypeReady: // READY, message device is ready to receive traffic
                    Log.Debug(_debugName.CreateCallerLog("READY"));
                    // Needs _currentVpnGateway to be set by Connect, since its Id is reported with
                    // the Up status.
                    _vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None, _natMode);
                    break;

                case VpnSubTypeIpStates:
                    break;

                case VpnSubTypePing: // PING, send back pong
                    {
                        Log.Debug(_debugName.CreateCallerLog("PING"));

                        // Just change the type to PONG and send back the same byte array.
                        packet[1] = VpnSubTypePong;
                        // The ping is echoed back in the same buffer with only the subtype
                        // changed, so the header and payload go back unchanged.
                        SslWrapper.shim_write(_tunnel, packet, len);

                        Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                        break;
                    }
                case VpnSubTypePong: // PONG
                    Log.Debug(_debugName.CreateCallerLog("PONG"));
                    break;

                case VpnSubTypeRulesInPlace:
                    Log.Debug(_debugName.CreateCallerLog("RULES"));
                    if (!_tunnelRulesReady)
                    {
                        _tunnelRulesReady = true;
                    }
                    break;

                case VpnSubTypeJsonRpc: // Json-RPC
                    {
                        Log.Debug(_debugName.CreateCallerLog("JSONRPC"));

                        // At least the compression byte and one byte of text are required.
                        if (datalen < 2)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                            break;
                        }

                        byte compression = packet[CTRL_MSG_HDR_SIZE];
                        Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));

                        byte[] body = packet;
                        int offset = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        datalen--; // remove compression

                        if (compression == Uncompressed)
                        {
                            // Nothing to do here.
                        }
                        else if (compression == ZlibCompression)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));

                            // Decompressed output is limited to 64 times the compressed size.
                            // shim_unpack returns the unpacked length, and a negative value is
                            // taken as failure, so the message is dropped.
                            byte[] bufout = new byte[datalen * 64];
                            datalen = SslWrapper.shim_unpack(compression, body, offset, datalen, bufout, bufout.Length);
                            if (datalen < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                                break;
                            }

                            body = bufout;
                            offset = 0;
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            break;
                        }

                        // The text is decoded from offset and datalen, which point either into the
                        // original packet just past the compression byte or at the start of the
                        // unpacked buffer.
                        _vpnDevice.SendTo(Name, Encoding.UTF8.GetString(body, offset, datalen));
                        break;
                    }
                case VpnSubTypeRoutes:
                case VpnSubTypeExcludedRoutes: // Dynamic routes.
                    {
                        Log.Debug(_debugName.CreateCallerLog("ROUTES"));
                        // Without entitlement-based routing, both route messages are dropped and
                        // the dynamic route lists keep their current contents.
                        if (!EntitlementBasedRouting)
                        {
                            // Ignore routes if EBR is not enabled.
                            break;
                        }

                        // An empty message yields compression 0 and length 0, so an empty route
                        // list is applied and every current dynamic route of that kind is removed.
                        byte compression = datalen > 0 ? packet[CTRL_MSG_HDR_SIZE] : (byte)0;
                        Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));

                        byte[] body = packet;
                        int offset = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        int l = datalen > 0 ? datalen - CTRL_COMPRESSION_HDR_SIZE : 0;

                        if (compression == Uncompressed)
                        {
                            // Nothing to do here
                        }
                        else if (compression == ZlibCompression)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));

                            byte[] bufout = new byte[l * 64];
                            l = SslWrapper.shim_unpack(compression, body, offset, l, bufout, bufout.Length);
                            if (l < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                                break;
                            }

                            body = bufout;
                            offset = 0;
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            break;
                        }

                        List<string> routes = new List<string>();

                        // Handle the routes already uncompressed
                        int pos = offset;
                        int end = l + offset;

                        // A short or unknown entry stops the parse, but routes read before it are
                        // still applied below.
                        while (pos < end)
                        {
                            if ((pos + 2) > end)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {pos}/{end}"));
                                break;
                            }

                            byte family = body[pos];
                            int prefix = body[pos + 1];
                            pos += 2;

                            string newroute = null;

                            // A prefix of 33 or more for IPv4, or 129 or more for IPv6, falls
                            // through to the illegal-family branch and ends the parse.
                            if (family == IpRouteInet4 && prefix < 33)
                            {
                                if ((pos + 4) > end)
                                {
                                    Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {pos}/{end}"));
                                    break;
                                }

                                byte[] addr = new byte[4];
                                Array.Copy(body, pos, addr, 0, 4);

                                // Entries with prefix 0 or a non-routable address, and IPv4
                                // entries when the site has no Ip4, still have their bytes
                                // consumed but add no route.
                                if (Ip4 != null && prefix > 0 && IsIP4Routeable(addr))
                                {
                                    newroute = new IPAddress(addr) + "/" + prefix.ToString();
                                }

                                pos += 4;
                            }
                            else if (family == IpRouteInet6 && prefix < 129)
                            {
                                if ((pos + 16) > end)
                                {
                                    Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {pos}/{end}"));
                                    break;
                                }

                                byte[] addr = new byte[16];
                                Array.Copy(body, pos, addr, 0, 16);

                                if (Ip6 != null && prefix > 0 && IsIP6Routeable(addr))
                                {
                                    newroute = new IPAddress(addr) + "/" + prefix.ToString();
                                }

                                pos += 16;
                            }
                            else
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Got illegal address family"));
                                break;
                            }

                            // Duplicates within one message are kept once, in the order they first
                            // appear.
                            if (newroute != null && !routes.Exists(x => x.Equals(newroute)))
                            {
                                routes.Add(newroute);
                                Log.Debug("Got dynamic route: " + newroute);
                            }
                        }

                        // The whole list replaces the previous set for the same kind of route, so
                        // an entry missing from this message is treated as removed.
                        UpdateDynamicRoutes(routes, packet[1] == VpnSubTypeExcludedRoutes);
                        break;
                    }
                case VpnSubTypeFragment: // Fragment packet, if fragmented then add to fragmented packet.
                    {
                        // A fragment needs its six-byte header and at least one payload byte. A
                        // bad fragment also throws away any message being reassembled.
                        if (datalen <= CTRL_FRAGMENT_HDR_SIZE)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            break;
                        }

                        uint remainingLen = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 2);
                        uint fraglen = (uint)(datalen - CTRL_FRAGMENT_HDR_SIZE);

                        // Keeps the full message, plus its five-byte header, within the range of
                        // an int, because the buffer size and the recursive call's length are
                        // ints.
                        if ((long)remainingLen + fraglen > int.MaxValue - CTRL_MSG_HDR_SIZE - 1)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Invalid fragment length"));
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            break;
                        }

                        // The first fragment fixes the subtype, compression and total length. For
                        // example, a first fragment with 65529 bytes and 34471 remaining gives a
                        // total of 100000.
                        if (fragmentPacketPos == 0)
                        {
                            fragmentSubtype = packet[CTRL_MSG_HDR_SIZE];
                            fragmentCompression = packet[CTRL_MSG_HDR_SIZE + 1];
                            fragmentTotalLength = remainingLen + fraglen;
                            fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + 1 + fraglen];
                        }
                        else if (packet[CTRL_MSG_HDR_SIZE] != fragmentSubtype ||
                            packet[CTRL_MSG_HDR_SIZE + 1] != fragmentCompression ||
                            fragmentTotalLength - fragmentPacketPos != remainingLen + fraglen)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            break;
                        }

                        // The buffer starts at the first fragment's size and at least doubles when
                        // it must grow, but never past header plus total length, so the final size
                        // is exact.
                        long needed = CTRL_MSG_HDR_SIZE + 1 + (long)fragmentPacketPos + fraglen;
                        if (fragmentPacket.Length < needed)
                        {
                            long grown = Math.Max(needed, (long)fragmentPacket.Length * 2);
                            Array.Resize(ref fragmentPacket, (int)Math.Min(grown, CTRL_MSG_HDR_SIZE + 1 + (long)fragmentTotalLength));
                        }

                        Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket, CTRL_MSG_HDR_SIZE + 1 + fragmentPacketPos, fraglen);
                        fragmentPacketPos += fraglen;

                        // The rebuilt message carries the compression byte at offset 4, just as an
                        // unfragmented JSON-RPC or route message does. Its zeroed length field is
                        // not checked, because the recursive call passes checkHeader as false.
                        if (fragmentPacketPos == fragmentTotalLength)
                        {
                            fragmentPacket[0] = VpnTypeCtrl;
                            fragmentPacket[1] = fragmentSubtype;
                            fragmentPacket[2] = fragmentPacket[3] = 0;
                            fragmentPacket[4] = fragmentCompression;
                            HandleControlPacket(fragmentPacket, (int)(CTRL_MSG_HDR_SIZE + 1 + fragmentTotalLength), checkHeader = false);
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                        }

                        break;
                    }
                case VpnSubTypeStatistics:
                    break;
                case VpnSubTypeAppHealth:
                    {
                        // App health is used only to choose between gateways, so with a single
                        // gateway it is ignored.
                        if (Gateways.Count <= 1)
                            break;

                        // The expected data is a compression byte followed by two big-endian
                        // 32-bit counts: total apps, then unhealthy apps.
                        if (datalen == CTRL_COMPRESSION_HDR_SIZE + 8)
                        {
                            _currentVpnGateway.AppsTotal = GetUInt32(packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE);
                            _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + 4);
                            _currentVpnGateway.AppsHealthTime = DateTime.Now;
                            Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));

                            // If another gateway now looks healthier, the device is asked to
                            // reconnect this site, which can land on a different gateway.
                            if (!CheckAppHealth())
                                _vpnDevice.ReconnectSite(this);
                        }
                        else
                        {
                            Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                        }

                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// First clears health reports older than 600 seconds on every gateway. It then returns
        /// false if any gateway last marked dead more than 120 seconds ago, or never marked dead,
        /// reports fewer unhealthy apps than the current gateway. The current gateway never beats
        /// itself.
        /// </summary>
        public bool CheckAppHealth()
        {
            var time = DateTime.Now;

            foreach (var gw in Gateways)
            {
                if (gw.AppsHealthTime > DateTime.MinValue && time.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                {
                    Log.Info(_debugName.CreateCallerLog("Reset AppHealth for gateway with id '" + gw.Id + "'"));
                    gw.AppsTotal = 0;
                    gw.AppsUnhealthy = 0;
                    gw.AppsHealthTime = DateTime.MinValue;
                }
            }

            foreach (var gw in Gateways)
            {
                if (((time.Subtract(gw.DeadAt)).TotalSeconds > 120) && gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                {
                    Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads four bytes as a big-endian unsigned value. For example, 00 00 01 02 gives 258. pos
        /// + 3 must lie inside the array.
        /// </summary>
        private uint GetUInt32(byte[] x, int pos)
        {
            return (((uint)x[pos] << 24) | ((uint)x[pos + 1] << 16) | ((uint)x[pos + 2] << 8) | x[pos + 3]);
        }

        /// <summary>
        /// Compares the new set with the stored set of the same kind. Routes that have disappeared
        /// are removed from the device. New routes are added unless they were already stored or are
        /// listed in the site's static Routes. The stored list is then replaced by routes.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes, bool excluded)
        {
            List<string> current = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;

            foreach (var route in current)
            {
                if (!routes.Exists(x => x.Equals(route)))
                {
                    // Route was removed, dequalify
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was removed, removing from SdpProxy"));
                    if (excluded)
                    {
                        _vpnDevice.RemoveSiteExcludedRoute(ProxySiteId, route);
                    } else
                    {
                        _vpnDevice.RemoveSiteRoute(ProxySiteId, route);
                    }
                }
            }

            foreach (var route in routes)
            {
                if (!current.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    // New route, qualify
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was added, updating in SdpProxy"));
                    if (excluded)
                    {
                        _vpnDevice.AddSiteExcludedRoute(ProxySiteId, route);
                    } else
                    {
                        _vpnDevice.AddSiteRoute(ProxySiteId, route);
                    }
                }
            }

            if (excluded)
            {
                _dynamicExcludedRoutes = routes;
            } else
            {
                _dynamicRoutes = routes;
            }
        }

        /// <summary>
        /// Send a json message to a site.
        /// </summary>
        /// <param name="msg">The message to send.</param>
        /// <returns>true if successful.</returns>
        public bool SendTo(string msg)
        {
            // The buffer holds the header, the compression byte and the raw text. shim_pack gets
            // the same payload area, with a capacity equal to the text length, so compression is
            // used only when its output fits there, which means it is smaller.
            byte[] msgbytes = Encoding.UTF8.GetBytes(msg);
            int len = msgbytes.Length;
            byte[] vpnpacket = new byte[CTRL_MSG_HDR_SIZE + 1 + len];
            int offset = CTRL_MSG_HDR_SIZE + 1;
            vpnpacket[0] = VpnTypeCtrl;
            vpnpacket[1] = VpnSubTypeJsonRpc;
            vpnpacket[CTRL_MSG_HDR_SIZE] = Uncompressed;
            Buffer.BlockCopy(msgbytes, 0, vpnpacket, offset, len);

            // Messages of 100 bytes or less are always sent uncompressed.
            if (len > 100)
            {
                int pklen = SslWrapper.shim_pack(ZlibCompression, msgbytes, len, vpnpacket, offset, len);

                if (pklen > 0)
                {
                    len = pklen;
                    vpnpacket[CTRL_MSG_HDR_SIZE] = ZlibCompression;
                }
            }

            // From here on, len counts the compression byte too, which matches the length field a
            // receiver checks against.
            len++; // Compression

            // Over DTLS, a message larger than one record is refused and never fragmented.
            if ((len + CTRL_MSG_HDR_SIZE) > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {len + CTRL_MSG_HDR_SIZE}"));
                return false;
            }

            bool res;
            // Data that does not fit the two-byte length field is sent as JSON-RPC fragments. For
            // example, 100000 payload bytes go out as 65529 bytes with 34471 remaining, then 34471
            // bytes with 0 remaining. HandleControlPacket rebuilds that sequence.
            if (len > 65535)
            {
                res = true;
                int pos = 0;
                // Removes the compression byte again, because each fragment carries the
                // compression value in its own header.
                len--;
                byte[] packet = new byte[MAX_PACKET_SIZE];

                while (pos < len)
                {
                    packet[0] = VpnTypeCtrl;
                    packet[1] = VpnSubTypeFragment;

                    int chunk = len - pos;
                    if (chunk > MAX_FRAGMENT_DATA_LEN)
                    {
                        chunk = MAX_FRAGMENT_DATA_LEN;
                    }

                    packet[2] = (byte)((chunk + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    packet[3] = (byte)((chunk + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    packet[4] = VpnSubTypeJsonRpc;
                    packet[5] = vpnpacket[CTRL_MSG_HDR_SIZE];

                    int remain = len - pos - chunk;
                    packet[6] = (byte)((remain >> 24) & 0xFF);
                    packet[7] = (byte)((remain >> 16) & 0xFF);
                    packet[8] = (byte)((remain >> 8) & 0xFF);
                    packet[9] = (byte)((remain >> 0) & 0xFF);

                    Array.Copy(vpnpacket, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + pos, packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, chunk);

                    // Each write is 10 header bytes plus the chunk. A short write stops the
                    // sequence and returns false, which leaves the receiver holding a partial
                    // message.
                    int r = SslWrapper.shim_write(_tunnel, packet, CTRL_MSG_HDR_SIZE + 1 + 1 + 4 + chunk);
                    if (r != CTRL_MSG_HDR_SIZE + 1 + 1 + 4 + chunk)
                    {
                        res = false;
                        break;
                    }

                    pos += chunk;
                }
            }
            else
            {
                // The big-endian length covers the compression byte plus the payload, and the
                // whole message is sent in a single write.
                vpnpacket[2] = (byte)(len / 256);
                vpnpacket[3] = (byte)(len % 256);

                res = SslWrapper.shim_write(_tunnel, vpnpacket, CTRL_MSG_HDR_SIZE + len) == CTRL_MSG_HDR_SIZE + len;
            }
            return res;
        }

#endregion // ReceiveController

    }
}
