// Managed stand-in for the native tunnel library: a tunnel is a plain loopback TCP connection to a gateway stand-in, pack and unpack are zlib, and the multi-user filter is not installed, so every shim_mum_* call answers NO_DLL.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Sockets;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Ssl;

public static partial class SslWrapper
{
    public enum ShimMumResult
    {
        OK = 0,
        NO_DLL = 1,
        LOAD_FAILED = 2,
        FAILED = 3
    }

    public static ShimMumResult shim_mum_enable() => ShimMumResult.NO_DLL;

    public static ShimMumResult shim_mum_add_mapping(string ip) => ShimMumResult.NO_DLL;

    public static ShimMumResult shim_mum_remove_mapping() => ShimMumResult.NO_DLL;

    // Tunnels: one plain loopback TCP connection to a gateway stand-in each; both ways a stream of
    // packets [type, subtype, lenHi, lenLo] + len bytes.
    private sealed record Tunnel(TcpClient Client, NetworkStream Stream);

    private static readonly ConcurrentDictionary<uint, Tunnel> _tunnels = new();
    private static int _lastTunnel;
    private const byte ZlibCompression = 2;

    public struct ShimError
    {
        public VpnErrorCode VpnErrorCode;
        public string Message;

        public string ToLogString() => $"{VpnErrorCode} {Message}";
    }

    /// <summary>
    /// Opens a tunnel to the gateway at ip (or host when ip is empty) and port; 0 and an error
    /// when it cannot be reached within timeoutSeconds.
    /// </summary>
    public static uint shim_connect(string name, string host, string ip, int port, int timeoutSeconds, bool longTimeout,
        bool dtls, bool quic, string p12, string ca, string spaMode, string spaName, string spaKey, string proxy,
        string version, string connectionBrokers, out ShimError error)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            client.ConnectAsync(string.IsNullOrEmpty(ip) ? host : ip, port, cts.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException or ArgumentException)
        {
            client.Dispose();
            error = new ShimError { VpnErrorCode = VpnErrorCode.ConnectionFailed, Message = e.Message };
            return 0;
        }
        var tunnel = (uint)Interlocked.Increment(ref _lastTunnel);
        _tunnels[tunnel] = new Tunnel(client, client.GetStream());
        error = new ShimError { VpnErrorCode = VpnErrorCode.None };
        return tunnel;
    }

    public static void shim_disconnect(uint tunnel)
    {
        if (_tunnels.TryRemove(tunnel, out var t))
            t.Client.Dispose();
    }

    public static string shim_get_nat_mode(uint tunnel) => null;

    public static void shim_log_device(string message) => Log.Info(message);

    /// <summary>
    /// Writes len bytes of buf (whole packets) to the tunnel; the count written, or -1.
    /// </summary>
    public static int shim_write(uint tunnel, byte[] buf, int len)
    {
        if (!_tunnels.TryGetValue(tunnel, out var t))
            return -1;
        try
        {
            lock (t)
                t.Stream.Write(buf, 0, len);
            return len;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            return -1;
        }
    }

    /// <summary>
    /// The next packet from the tunnel, or null when it has ended (what the proxy reads).
    /// </summary>
    internal static byte[] shim_read(uint tunnel)
    {
        if (!_tunnels.TryGetValue(tunnel, out var t))
            return null;
        try
        {
            var header = new byte[4];
            t.Stream.ReadExactly(header);
            var packet = new byte[4 + header[2] * 256 + header[3]];
            header.CopyTo(packet, 0);
            t.Stream.ReadExactly(packet, 4, packet.Length - 4);
            return packet;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or EndOfStreamException)
        {
            return null;
        }
    }

    /// <summary>
    /// zlib-compresses inLen bytes of input into output at outOffset; the compressed length, or -1
    /// when the type is not zlib (2) or the result does not fit in outLen.
    /// </summary>
    public static int shim_pack(byte type, byte[] input, int inLen, byte[] output, int outOffset, int outLen)
    {
        if (type != ZlibCompression)
            return -1;
        var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
            zlib.Write(input, 0, inLen);
        if (packed.Length > outLen)
            return -1;
        packed.ToArray().CopyTo(output, outOffset);
        return (int)packed.Length;
    }

    /// <summary>
    /// Inflates inLen zlib bytes of input at inOffset into output; the inflated length, or -1 when
    /// the type is not zlib (2), the data is bad or it does not fit in outLen.
    /// </summary>
    public static int shim_unpack(byte type, byte[] input, int inOffset, int inLen, byte[] output, int outLen)
    {
        if (type != ZlibCompression)
            return -1;
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(input, inOffset, inLen), CompressionMode.Decompress);
            int total = 0, read;
            while (total < outLen && (read = zlib.Read(output, total, outLen - total)) > 0)
                total += read;
            return total == outLen && zlib.ReadByte() != -1 ? -1 : total;
        }
        catch (InvalidDataException)
        {
            return -1;
        }
    }
}
