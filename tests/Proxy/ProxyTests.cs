/*
 * Runs ProxyVpnDevice against a loopback listener that poses as a site's gateway, so each test can
 * read and write the tunnel's framed packets directly. Deploy hands the device a one-site
 * deployment and accepts the tunnel connection. Device events feed blocking queues, which
 * WaitForStatus and the message tests drain with 10 s timeouts. Each packet written here is a
 * fixed first byte, a subtype, a 16-bit length with the high byte first, then the data. The tests
 * cover whole and fragmented control messages with and without zlib compression in both
 * directions, along with redeploys, logouts, DNS setup and gateway choice.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;
using Shared.Utility.Json;
using Shared.Vpn;
using Xunit;

namespace Shared.Tests.Proxy;

/// <summary>
/// ProxyVpnDevice and VpnProxySite on the native stand-ins, with one site whose gateway is a
/// loopback listener that the test reads and writes tunnel packets on.
/// </summary>
public sealed class ProxyTests : IDisposable
{
    /// <summary>
    /// Port 0 gives a free loopback port, which is read back through Port.
    /// </summary>
    private readonly TcpListener _gateway = new(IPAddress.Loopback, 0);
    private readonly ProxyVpnDevice _device = new();
    private readonly BlockingCollection<JsonNode> _received = new();
    private readonly BlockingCollection<string> _statuses = new();
    private NetworkStream _tunnel;

    public ProxyTests()
    {
        _gateway.Start();
        _device.OnControlChannelMessageReceived += (_, message) => _received.Add(message);
        // Adds null when office is absent from the statuses.
        _device.OnSiteStatusChanged += (sites, _, _) => _statuses.Add(sites.Statuses.GetValueOrDefault("office")?.Status);
    }

    public void Dispose()
    {
        _device.Logout();
        _gateway.Stop();
    }

    [Fact]
    public void ASiteIsUpAfterItsGatewaysReadyAndReconnectsWhenItsTunnelCloses()
    {
        Deploy();
        // An empty subtype-0 packet, which this test expects to bring the site to connected.
        Write(0, []);
        WaitForStatus("connected");
        _tunnel.Socket.Close();
        WaitForStatus("disconnected");
        // Closing the tunnel makes the device connect again on its own.
        Assert.True(_gateway.AcceptTcpClientAsync().Wait(10000));
        WaitForStatus("connecting");
    }

    [Theory]
    [InlineData("same", false)]
    [InlineData("reformatted", false)]
    [InlineData("new certificate", true)]
    public void ARepeatedDeployIsANoOpUnlessTheCertificateChanged(string change, bool reconnects)
    {
        var json = Deployment();
        Deploy(json);
        // The second deploy uses the same json, the json with a space after every comma, or the
        // same json with a different certificate argument. Only the last should open a new
        // connection, which Pending reveals.
        _device.Deploy(change == "reformatted" ? json.Replace(",", ", ") : json, change == "new certificate" ? "renewed" : "p12", "ca");
        Assert.Equal(reconnects, _gateway.Pending());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ADeployReturnsWhenNoSiteIsLeftToConnect(bool logout)
    {
        // Without logout the deployment has no sites. With logout, the one site cannot connect
        // because the listener is stopped, so Deploy keeps retrying until Logout.
        var json = logout ? Deployment() : Serializer.ToJson(new VpnDeployment());
        _gateway.Stop();
        var deploy = Task.Run(() => _device.Deploy(json, "p12", "ca"));
        if (logout)
        {
            WaitForStatus("disconnected");
            _device.Logout();
        }
        Assert.True(deploy.Wait(10000));
        Assert.False(_device.IsRedeploying);
    }

    [Fact]
    public void ARedeployEndsTheRetriesOfTheEarlierDeployment()
    {
        // Takes a free port and releases it, so that connections to it are refused.
        var earlier = new TcpListener(IPAddress.Loopback, 0);
        earlier.Start();
        var earlierPort = ((IPEndPoint)earlier.LocalEndpoint).Port;
        earlier.Stop();
        // The first deploy keeps retrying that port in the background.
        var first = Task.Run(() => _device.Deploy(Deployment(port: earlierPort), "p12", "ca"));
        WaitForStatus("disconnected");
        // A redeploy, this time to the live listener.
        Deploy();
        earlier = new TcpListener(IPAddress.Loopback, earlierPort);
        earlier.Start();
        // Listening on the old port again, no connection arrives within 3 s (Poll takes
        // microseconds), so the earlier deploy has stopped retrying.
        Assert.False(earlier.Server.Poll(3_000_000, SelectMode.SelectRead));
        earlier.Stop();
        Assert.True(first.Wait(10000));
    }

    [Fact]
    public void ALogoutWhileASiteConnectsLeavesNoTunnel()
    {
        // Logs out from inside the status event as soon as office reports connecting.
        _device.OnSiteStatusChanged += (sites, _, _) =>
        {
            if (sites.Statuses.GetValueOrDefault("office")?.Status == "connecting") _device.Logout();
        };
        Deploy();
        // A read of 0 bytes means the device closed the tunnel.
        Assert.Equal(0, _tunnel.Read(new byte[1]));
    }

    /// <summary>
    /// Search domains of the form dns.server.&lt;address&gt;.&lt;domain&gt; carry their own
    /// servers. Every row also appends plain.example, which must come through unchanged, while the
    /// rewriter receives the embedded entries exactly as given.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.9,fd00::9", "dns.server.10.0.0.53.corp.example,dns.server.fd00::53.lab,dns.server.10.0.0.1.default,dns.server.10.0.0.2.nxdomain",
        "10.0.0.9,10.0.0.1", "corp.example,lab")]
    [InlineData("", "dns.server.10.0.0.53.corp", "169.254.254.169", "corp")]
    public void SearchDomainsWithEmbeddedServersSetUpTheDnsRewriter(string dnsServers, string searchDomains, string servers, string domains)
    {
        Deploy(Deployment(dnsServers, searchDomains + ",plain.example"));
        // The device's private native proxy handle, read through reflection and wrapped so the
        // test can query what was configured.
        var proxy = SdpProxyWrapper.Of((IntPtr)typeof(ProxyVpnDevice).GetField("_proxyPtr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_device));
        Assert.Equal(servers, string.Join(",", proxy.DnsServers));
        Assert.Equal(servers, proxy.DnsRewriterDefaultServers);
        Assert.Equal(domains + ",plain.example", string.Join(",", proxy.DnsSearchDomains));
        Assert.Equal(searchDomains, proxy.DnsRewriterDomains);
    }

    [Theory]
    [InlineData(10, 0, 0)]
    [InlineData(5000, 2, 0)]
    [InlineData(5000, 2, 1)]
    public void GatewayMessagesAreInflatedAndReassembled(int size, byte compression, int lastFragment)
    {
        Deploy();
        var json = Message(size);
        var body = Encoding.UTF8.GetBytes(json);
        if (compression != 0)
        {
            var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal)) zlib.Write(body);
            body = packed.ToArray();
        }
        if (lastFragment == 0)
        {
            // A whole message is subtype 7, then the compression byte, then the body.
            Write(7, [compression, .. body]);
        }
        else
        {
            // Fragments use subtype 8 and carry the inner subtype 7, the compression byte, then
            // four bytes counting the body bytes still to follow. With lastFragment 1, the first
            // fragment holds all but the last byte and says 1 remains; the second holds that byte
            // and says 0.
            Write(8, [7, compression, 0, 0, 0, (byte)lastFragment, .. body[..^lastFragment]]);
            Write(8, [7, compression, 0, 0, 0, 0, .. body[^lastFragment..]]);
        }
        // Inflating and reassembling must give back the exact JSON text.
        Assert.True(_received.TryTake(out var message, 10000));
        Assert.Equal(json, message.ToJsonString());
    }

    [Theory]
    [InlineData(10, 0, 1)]
    [InlineData(5000, 2, 1)]
    [InlineData(120000, 2, 2)]
    public void MessagesToTheGatewayAreCompressedAndFragmented(int size, byte compression, int packets)
    {
        Deploy();
        var json = Message(size);
        // The device frames this message for the office tunnel.
        _device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "office", Message = JsonDocument.Parse(json) });

        var body = new MemoryStream();
        byte[] packet;
        int count = 0;
        do
        {
            var header = new byte[4];
            _tunnel.ReadExactly(header);
            // Bytes 2 and 3 hold the data length, high byte first.
            packet = [.. header, .. new byte[header[2] << 8 | header[3]]];
            _tunnel.ReadExactly(packet, 4, packet.Length - 4);
            count++;
            // The compression byte is at offset 4 in a whole message and at offset 5 in a
            // fragment.
            Assert.Equal(compression, packet[1] == 7 ? packet[4] : packet[5]);
            // The body starts after 5 header bytes in a whole message and after 10 in a fragment.
            body.Write(packet, packet[1] == 7 ? 5 : 10, packet.Length - (packet[1] == 7 ? 5 : 10));
        } while (packet[1] == 8 && packet.AsSpan(6, 4).ContainsAnyExcept((byte)0));

        body.Position = 0;
        var text = new StreamReader(compression == 0 ? body : new ZLibStream(body, CompressionMode.Decompress)).ReadToEnd();
        // After compression, 120000 random letters still overflow one packet, since the 16-bit
        // length field caps a packet's data at 65535 bytes, so they take two fragments.
        Assert.Equal((json, packets), (text, count));
    }

    [Fact]
    public void AMessageToASiteNotConnectedIsReportedFailed()
    {
        var failed = new BlockingCollection<string>();
        _device.OnControlChannelErrorReceived += failed.Add;
        Deploy();
        // Lab was never deployed, so this send fails at once.
        _device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "lab", Message = JsonDocument.Parse("{}") });
        _device.Logout();
        // After Logout, even office counts as not connected.
        _device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "office", Message = JsonDocument.Parse("{}") });
        Assert.Equal(["lab", "office"], failed);
    }

    [Theory]
    [InlineData("0,1", ",", 1)]
    [InlineData("100,1", "1,", 1)]
    [InlineData("100,0", "40,", 0)]
    [InlineData("1,1", "5,10", 1)]
    [InlineData("0,0", "5,", 1)]
    public void AGatewayIsPickedByWeightAndDeadTime(string weights, string deadSecondsAgo, int picked)
    {
        // Every gateway points at this port, which is closed below, so each connect attempt fails
        // and marks the gateway it tried.
        var closedPort = Port;
        _gateway.Stop();
        var start = DateTime.Now;
        var dead = deadSecondsAgo.Split(',');
        var site = new VpnProxySite(new VpnSite
        {
            Name = "office",
            Gateways = weights.Split(',').Select((weight, i) => new VpnGateway
            {
                Hostname = "127.0.0.1", Port = closedPort, Weight = int.Parse(weight),
                DeadAt = dead[i] == "" ? DateTime.MinValue : start.AddSeconds(-int.Parse(dead[i]))
            }).ToList()
        }, _device);

        Assert.Equal(VpnErrorCode.ConnectionFailed, site.Connect("p12", "ca"));
        // The tried gateway is the one whose DeadAt moved to start or later. Rows: 0,1 with none
        // dead takes 1; 100,1 with gateway 0 dead a second ago takes 1; 100,0 with gateway 0 dead
        // 40 s ago takes 0; 1,1 dead 5 and 10 s ago takes 1; 0,0 with gateway 0 dead 5 s ago takes
        // 1.
        Assert.Equal(picked, site.Gateways.FindIndex(gateway => gateway.DeadAt >= start));
    }

    private int Port => ((IPEndPoint)_gateway.LocalEndpoint).Port;

    private string Deployment(string dnsServers = "", string searchDomains = "", int? port = null) => Serializer.ToJson(new VpnDeployment
    {
        Sites = [new VpnSite { Name = "office", Ip4 = "10.250.1.10", Gateways = [new VpnGateway { Id = "gw1", Hostname = "127.0.0.1", Port = port ?? Port, Weight = 1 }] }],
        DnsServers = dnsServers.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(),
        SearchDomains = searchDomains.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
    });

    /// <summary>
    /// Deploys and takes the site's tunnel at the gateway (the device has connected when Deploy returns).
    /// </summary>
    private void Deploy(string json = null)
    {
        _device.Deploy(json ?? Deployment(), "p12", "ca");
        _tunnel = _gateway.AcceptTcpClient().GetStream();
        // The 10 s read timeout turns a missing packet into a failed read instead of a hang.
        _tunnel.ReadTimeout = 10000;
    }

    private void WaitForStatus(string status)
    {
        // Skips any other status, and fails after 10 s with no new one.
        while (_statuses.TryTake(out var next, 10000))
        {
            if (next == status) return;
        }
        Assert.Fail($"The site was not reported {status}.");
    }

    /// <summary>
    /// Example: subtype 0 with no data is sent as 250, 0, 0, 0.
    /// </summary>
    private void Write(byte subtype, byte[] data) => _tunnel.Write([250, subtype, (byte)(data.Length >> 8), (byte)data.Length, .. data]);

    /// <summary>
    /// A display-message JSON-RPC notification with size random lowercase letters, so the
    /// compressed size varies from run to run.
    /// </summary>
    private static string Message(int size) =>
        $"{{\"jsonrpc\":\"2.0\",\"method\":\"display-message\",\"params\":{{\"message\":\"{string.Concat(Enumerable.Range(0, size).Select(_ => (char)Random.Shared.Next('a', 'z' + 1)))}\"}}}}";
}
