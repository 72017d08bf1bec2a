// Stands in for a gateway: a loopback TCP port carrying the tunnel's control packets as the proxy's
// VpnProxySite reads and writes them ([250, subtype, length high, length low, data]: READY, PING and
// PONG, JSON-RPC with its compression byte, fragments, zlib), answering the control channel's
// login, update-tokens and unreachable-sites and pushing gateway events to the connected sites.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Collective;

public class Gateway
{
    private const byte Ctrl = 250, Ready = 0, Ping = 2, Pong = 3, JsonRpc = 7, Fragment = 8;
    private const byte Uncompressed = 0, Zlib = 2;
    private const int MaxFragmentData = 65535 - 6;

    /// <summary>The codes ControlChannelClient maps from the gateway's JSON-RPC errors.</summary>
    private enum ErrorCode
    {
        NoSession = 0, InvalidMessage = 2, ClaimsTokenInvalid = 3, EntitlementTokenInvalid = 4, ClaimsTokenExpired = 5,
        EntitlementTokenExpired = 6, EntitlementTokenRevoked = 7, ClaimsTokenRevoked = 8
    }

    public GatewayData Info { get; }
    private readonly Tokens _tokens;
    private readonly List<Connection> _connections = new();

    public Gateway(GatewayData info, Tokens tokens)
    {
        Info = info;
        _tokens = tokens;
    }

    public IReadOnlyList<Connection> Connections
    {
        get { lock (_connections) return _connections.ToList(); }
    }

    /// <summary>Listens at once, so a port in use stops the start; then accepts tunnels in the background.</summary>
    public void Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, Info.Port);
        listener.Start();
        _ = AcceptAsync(listener);
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            var connection = new Connection(this, client);
            lock (_connections) _connections.Add(connection);
            _ = Task.Run(async () =>
            {
                try
                {
                    await connection.RunAsync();
                }
                catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidDataException or System.Text.Json.JsonException)
                {
                    connection.Log(e.Message);
                }
                finally
                {
                    lock (_connections) _connections.Remove(connection);
                    client.Dispose();
                    connection.Log("closed");
                }
            });
        }
    }

    public class Connection
    {
        private readonly Gateway _gateway;
        private readonly NetworkStream _stream;
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private MemoryStream _fragments;
        private int _nextId;

        public string ClaimsTokenId { get; private set; }
        public string EntitlementTokenId { get; private set; }
        public string User { get; private set; }
        public string Site { get; private set; }
        public bool HasSession => ClaimsTokenId != null;

        public Connection(Gateway gateway, TcpClient client)
        {
            _gateway = gateway;
            _stream = client.GetStream();
        }

        public void Log(string text) => Console.WriteLine($"[{_gateway.Info.Name}] {(Site != null ? Site + ": " : "")}{text}");

        public void EndSession()
        {
            ClaimsTokenId = EntitlementTokenId = null;
        }

        public async Task RunAsync()
        {
            Log("tunnel connected");
            await WriteAsync([Ctrl, Ready, 0, 0]);
            using var pings = new Timer(_ => _ = WriteAsync([Ctrl, Ping, 0, 0]), null, 30_000, 30_000);
            var header = new byte[4];
            while (true)
            {
                await _stream.ReadExactlyAsync(header);
                var data = new byte[header[2] << 8 | header[3]];
                await _stream.ReadExactlyAsync(data);
                if (header[0] != Ctrl) continue;

                switch (header[1])
                {
                    case Ping:
                        await WriteAsync([Ctrl, Pong, header[2], header[3], .. data]);
                        break;
                    case JsonRpc when data.Length >= 2:
                        await ReceiveAsync(data[0], data.AsSpan(1).ToArray());
                        break;
                    case Fragment when data.Length > 6:
                        // [subtype, compression, bytes still to come (4, big-endian), chunk]
                        _fragments ??= new MemoryStream();
                        _fragments.Write(data, 6, data.Length - 6);
                        if ((data[2] << 24 | data[3] << 16 | data[4] << 8 | data[5]) == 0)
                        {
                            var whole = _fragments.ToArray();
                            _fragments = null;
                            if (data[0] == JsonRpc) await ReceiveAsync(data[1], whole);
                        }
                        break;
                }
            }
        }

        private async Task ReceiveAsync(byte compression, byte[] body)
        {
            if (compression == Zlib)
            {
                using var zlib = new ZLibStream(new MemoryStream(body), CompressionMode.Decompress);
                using var plain = new MemoryStream();
                await zlib.CopyToAsync(plain);
                body = plain.ToArray();
            }

            foreach (var line in Encoding.UTF8.GetString(body).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var message = JsonNode.Parse(line);
                string method = Controller.Str(message, "method");
                var id = message?["id"]?.DeepClone();
                if (method == null)
                {
                    Log($"answer to {id}: {(message?["error"] ?? message?["result"])?.ToJsonString()}");
                    continue;
                }

                Log($"<- {method}");
                var (result, error) = Handle(method, message["params"]);
                if (id == null) continue;
                var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
                if (error != null)
                {
                    Log($"-> error {error.Value.Code} ({error.Value.Message})");
                    reply["error"] = new JsonObject { ["code"] = (int)error.Value.Code, ["message"] = error.Value.Message };
                }
                else
                {
                    reply["result"] = result;
                }
                await SendAsync(reply);
            }
        }

        private (JsonNode Result, (ErrorCode Code, string Message)? Error) Handle(string method, JsonNode parameters)
        {
            switch (method)
            {
                case "login":
                    var login = CheckTokens(parameters, required: true);
                    if (login != null) return (null, login);
                    Log($"session of {User} (claims token {ClaimsTokenId}, entitlement token {EntitlementTokenId}, device claims {Controller.DeviceClaims(parameters) ?? "none"})");
                    return (true, null);
                case "update-tokens":
                    if (!HasSession) return (null, (ErrorCode.NoSession, "No session."));
                    var update = CheckTokens(parameters, required: false);
                    if (update != null) return (null, update);
                    Log($"tokens updated (claims token {ClaimsTokenId}, entitlement token {EntitlementTokenId})");
                    return (true, null);
                case "unreachable-sites":
                    if (!HasSession) return (null, (ErrorCode.NoSession, "No session."));
                    Log($"unreachable sites: {Controller.Find(parameters, "sites")?.ToJsonString()}");
                    return (true, null);
                default:
                    return (null, (ErrorCode.InvalidMessage, $"Unknown method '{method}'."));
            }
        }

        /// <summary>
        /// Checks the claims and entitlement tokens against what the controller issued; the
        /// entitlement token must name a site this gateway serves. On success the session takes them.
        /// </summary>
        private (ErrorCode, string)? CheckTokens(JsonNode parameters, bool required)
        {
            string claimsToken = Controller.Str(parameters, "ClaimsToken"), entitlementToken = Controller.Str(parameters, "EntitlementToken");
            string claimsId = ClaimsTokenId, entitlementId = EntitlementTokenId, user = User, site = Site;

            if (claimsToken != null || required)
            {
                var check = _gateway._tokens.Check(claimsToken, "claims", out var claims);
                if (check != TokenCheck.Valid)
                {
                    return (check switch { TokenCheck.Expired => ErrorCode.ClaimsTokenExpired, TokenCheck.Revoked => ErrorCode.ClaimsTokenRevoked, _ => ErrorCode.ClaimsTokenInvalid },
                        $"Claims token {check}.");
                }
                claimsId = Controller.Str(claims, "jti");
                user = Controller.Str(claims, "sub");
            }

            if (entitlementToken != null || required)
            {
                var check = _gateway._tokens.Check(entitlementToken, "entitlement", out var entitlement);
                if (check != TokenCheck.Valid)
                {
                    return (check switch { TokenCheck.Expired => ErrorCode.EntitlementTokenExpired, TokenCheck.Revoked => ErrorCode.EntitlementTokenRevoked, _ => ErrorCode.EntitlementTokenInvalid },
                        $"Entitlement token {check}.");
                }
                bool served = (Controller.Find(Controller.Find(entitlement, "site"), "gateways") as JsonArray)?.Any(g => Controller.Str(g, "name") == _gateway.Info.Name) == true;
                if (!served || Controller.Str(entitlement, "sub") != user)
                {
                    return (ErrorCode.EntitlementTokenInvalid, "The entitlement token is not for this gateway or user.");
                }
                entitlementId = Controller.Str(entitlement, "jti");
                site = Controller.Str(Controller.Find(entitlement, "site"), "name");
            }

            (ClaimsTokenId, EntitlementTokenId, User, Site) = (claimsId, entitlementId, user, site);
            return null;
        }

        /// <summary>Sends a gateway event as a JSON-RPC request; the client's answer is logged when it comes.</summary>
        public Task PushAsync(string method, JsonNode parameters)
        {
            Log($"-> {method} {parameters.ToJsonString()}");
            return SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = Interlocked.Increment(ref _nextId), ["method"] = method, ["params"] = parameters });
        }

        /// <summary>One JSON message a packet, zlib-compressed past 100 bytes, in fragments past 65535.</summary>
        private async Task SendAsync(JsonNode message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
            byte compression = Uncompressed;
            if (body.Length > 100)
            {
                using var packed = new MemoryStream();
                using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(body);
                if (packed.Length < body.Length)
                {
                    body = packed.ToArray();
                    compression = Zlib;
                }
            }

            if (body.Length + 1 <= 65535)
            {
                int length = body.Length + 1;
                await WriteAsync([Ctrl, JsonRpc, (byte)(length >> 8), (byte)length, compression, .. body]);
                return;
            }

            var packets = new List<byte[]>();
            for (int pos = 0; pos < body.Length; pos += MaxFragmentData)
            {
                int chunk = Math.Min(MaxFragmentData, body.Length - pos), length = chunk + 6, remain = body.Length - pos - chunk;
                packets.Add([Ctrl, Fragment, (byte)(length >> 8), (byte)length, JsonRpc, compression,
                    (byte)(remain >> 24), (byte)(remain >> 16), (byte)(remain >> 8), (byte)remain, .. body.AsSpan(pos, chunk)]);
            }
            await WriteAsync([.. packets]);
        }

        /// <summary>The packets go out together, so another message's packets never come between fragments.</summary>
        private async Task WriteAsync(params byte[][] packets)
        {
            await _writeLock.WaitAsync();
            try
            {
                foreach (var packet in packets) await _stream.WriteAsync(packet);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
            }
            finally
            {
                _writeLock.Release();
            }
        }
    }
}
