// Stands in for the VPN driver's side of one client connection: the host's part for its device
// (deploy, send-to, undeploy) and the device's events sent back as notifications.
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;

namespace Driver;

public class DriverSession
{
    // The device is shared by every connection; its events go to the client that deployed last.
    private static DriverSession _owner;
    // Held while a client's sites are logged out; a deploy waits for that to end first (a client
    // taking over deploys while the last one's sites are still being logged out).
    private static readonly object LogoutLock = new();
    private readonly IVpnDevice _device;
    private JsonRpc _rpc;

    public DriverSession(IVpnDevice device) => _device = device;

    public void Attach(JsonRpc rpc)
    {
        _rpc = rpc;
        _device.OnSiteStatusChanged += HandleSiteStatusChanged;
        _device.OnControlChannelMessageReceived += HandleMessageReceived;
        _device.OnControlChannelErrorReceived += HandleErrorReceived;
    }

    /// <summary>
    /// The client is gone: its sites are logged out.
    /// </summary>
    public void Detach()
    {
        _device.OnSiteStatusChanged -= HandleSiteStatusChanged;
        _device.OnControlChannelMessageReceived -= HandleMessageReceived;
        _device.OnControlChannelErrorReceived -= HandleErrorReceived;
        lock (LogoutLock)
        {
            if (Interlocked.CompareExchange(ref _owner, null, this) == this)
                _device.Logout();
        }
    }

    /// <summary>
    /// Pauses or resumes the client that deployed last, as a line typed on the console asks.
    /// </summary>
    public static void Pause(bool pause) => _owner?.Notify("pause", new { pause });

    [JsonRpcMethod("hello")]
    public void Hello()
    {
        Log.Info("hello");
        _device.Connect();
    }

    [JsonRpcMethod("deploy", UseSingleObjectParameterDeserialization = true)]
    public void Deploy(SiteConfig siteConfig)
    {
        Log.Info($"deploy: {siteConfig.Sites.Count} sites");
        _owner = this;
        var deployment = Serializer.ToJson(SiteConfigToDeploy.ToDeployment(siteConfig));
        // The device waits until a site has connected, so the request is answered at once.
        Task.Run(() =>
        {
            lock (LogoutLock) { }
            _device.Deploy(deployment, siteConfig.VpnCertificate, siteConfig.CaCertificate);
        });
    }

    [JsonRpcMethod("undeploy")]
    public void Undeploy()
    {
        Log.Info("undeploy");
        lock (LogoutLock) _device.Logout();
    }

    [JsonRpcMethod("disconnect", UseSingleObjectParameterDeserialization = true)]
    public void Disconnect(JsonElement disconnectedGateway)
    {
        // The device reconnects a site itself when its tunnel closes.
        Log.Info($"disconnect: {disconnectedGateway}");
    }

    [JsonRpcMethod("setloglevel")]
    public int SetLogLevel(string logLevel)
    {
        Log.Level = Enum.Parse<LogLevel>(logLevel);
        Log.Info($"Log level set to {Log.Level}");
        return 0;
    }

    [JsonRpcMethod("log-extra-info")]
    public void LogExtraInfo()
    {
        Log.Info($"Driver: {Environment.MachineName}, {Environment.OSVersion}, .NET {Environment.Version}, process {Environment.ProcessId}");
    }

    [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
    public void SendTo(VpnDriverControlChannelMessageContract contract)
    {
        try
        {
            _device.SendToServer(contract);
        }
        catch (Exception e) when (e is KeyNotFoundException or NullReferenceException)
        {
            Log.Warn($"send-to site '{contract.SiteId}' failed: site not connected");
            Notify("send-to-error", new VpnDriverControlChannelMessageContract { Id = contract.Id, SiteId = contract.SiteId });
        }
    }

    private void HandleSiteStatusChanged(Sites sites, string ip4, string ip6)
    {
        if (_owner != this) return;
        // A copy, since the device changes its statuses while the notification is on its way.
        var statuses = Serializer.ToObject<Dictionary<string, SiteStatus>>(Serializer.ToJson(sites.Statuses));
        Notify("status", new { sites = statuses, ip4, ip6 });
        foreach (var (site, status) in statuses.Where(kvp => kvp.Value.VpnErrorCode != VpnErrorCode.None))
        {
            Notify("error", new { code = (int)status.VpnErrorCode, message = $"Site '{site}': {status.VpnErrorCode}" });
        }
    }

    private void HandleMessageReceived(string siteId, JsonNode message)
    {
        if (_owner != this) return;
        Notify("send-to", new VpnDriverControlChannelMessageContract { Id = "staticid", SiteId = siteId, Message = JsonDocument.Parse(message.ToJsonString()) });
    }

    private void HandleErrorReceived(string siteId)
    {
        if (_owner != this) return;
        Notify("send-to-error", new VpnDriverControlChannelMessageContract { Id = "staticid", SiteId = siteId });
    }

    private void Notify(string method, object parameters)
    {
        try
        {
            _rpc.NotifyWithParameterObjectAsync(method, parameters).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is ConnectionLostException or ObjectDisposedException or IOException)
        {
            Log.Debug($"Notification '{method}' not sent: {e.Message}");
        }
    }
}
