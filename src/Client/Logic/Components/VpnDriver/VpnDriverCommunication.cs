/*
 * Bridges the client logic and the VPN driver over a JSON-RPC link. Outgoing commands go through
 * SendNotification or SendRequest. The VpnDriverRpcService built with this instance calls back
 * into the public Handle methods, which log and re-raise driver events to subscribers. Transport
 * failures (IO, cancellation, aggregate) report a Disconnected status and are rethrown as
 * IOException, while driver-side errors go to OnError. When the shim multi-user filter loads,
 * Deploy adds an address mapping and UnDeploy, Close and every disconnect remove it. Connect must
 * run before commands; it reports Connected and sends a hello.
 */
using Shared.Base.Exceptions;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Ssl;
using Shared.Utility;
using Json = Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverCommunication
{
    /// <summary>
    /// Set only in the constructor, when shim_mum_enable returns OK; it gates every mapping add and
    /// remove below.
    /// </summary>
    private readonly bool _isMultiClient;
    private readonly VpnRpc _rpc;

    // When the OnError event is fired, it is important that the client shuts down its VPN connection. Otherwise
    // the connection will remain in an end-less session with the driver.
    public event ErrorDelegate? OnError;
    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event CommunicationStatusChangedDelegate? OnStatusChanged;
    public event ControlChannelMessageReceivedDelegate? OnSendToMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnSendToErrorReceived;
    public event PauseOrResumeDelegate? OnPauseOrResumeReceived;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatusReceived;

    public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
    {
        // The service gets this instance so that calls arriving from the driver are dispatched to
        // the Handle methods of this class.
        VpnDriverRpcService service = new(this);
        _rpc = new VpnRpc(service, vpnDriverCommunicationFactory);
        // A drop of the RPC link itself gets the same status event and mapping cleanup as a failed
        // call.
        _rpc.OnDisconnected += HandleDisconnect;

        // OK turns multi-user mapping on, NO_DLL leaves it off silently, and any other result logs
        // a warning and also leaves it off.
        SslWrapper.ShimMumResult mum = SslWrapper.shim_mum_enable();
        switch (mum)
        {
            case SslWrapper.ShimMumResult.OK:
                _isMultiClient = true;
                Log.Info("Multi-user mode enabled");
                break;
            case SslWrapper.ShimMumResult.NO_DLL:
                break;
            default:
                Log.Warn($"Multi-user install found, but filter failed to load, error={mum}");
                break;
        }
    }

    public void HandlePauseResume(bool pause)
    {
        string pauseString = pause ? "Pause" : "Resume";
        Log.Info($"'{pauseString}' received from the driver.");
        OnPauseOrResumeReceived?.Invoke(pause);
    }

    public void HandleNetworkIdleStatus(uint secondsIdle)
    {
        Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");
        OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
    }

    /// <summary>
    /// Connected is raised only after _rpc.Connect returns, so a throwing Connect raises no status.
    /// A failed hello is only logged by HandleHello, so Connect still returns normally.
    /// </summary>
    public void Connect()
    {
        _rpc.Connect();
        SetStatus(VpnDriverCommunicationStatus.Connected);
        HandleHello();
    }

    private void MumRemoveMapping()
    {
        if (_isMultiClient)
        {
            Log.Info("Removing multi-user mapping");
            SslWrapper.shim_mum_remove_mapping();
        }
    }

    private void MumAddMapping(string ip)
    {
        // A null address is skipped, so a site without an allocated IPv4 gets no mapping.
        if (_isMultiClient && ip != null)
        {
            Log.Info($"Adding multi-user mapping for {ip}");
            SslWrapper.shim_mum_add_mapping(ip);
        }
    }

    public void Close()
    {
        // Subscribers see Disconnected before the RPC link is closed.
        HandleDisconnect();
        _rpc.Close();
        MumRemoveMapping();
    }

    public void Deploy(SiteConfig siteConfig)
    {
        Log.Trace("deploy"); // Don't include parameters as it might contain credentials
        SendRequest("deploy", siteConfig);
        // Runs only after the deploy request returns, so a deploy that throws adds no mapping.
        // Only the first site's IPv4 is mapped, so Sites needs at least one entry.
        MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
    }

    public void UnDeploy()
    {
        Log.Trace("undeploy");
        SendNotification("undeploy", null);
        MumRemoveMapping();
    }

    public void Disconnect(DisconnectedGateway disconnectedGateway)
    {
        Log.Trace("disconnect"); // Don't include parameters as it might contain credentials
        SendNotification("disconnect", disconnectedGateway);
    }

    public void SetLogLevel(LogLevel logLevel)
    {
        Log.Trace("setloglevel"); // Don't include parameters as it might contain credentials

        // The level goes to the driver as its enum name string.
        string jsonLogLevel = logLevel.ToString();
        // The driver answers 0 on success. A remote error makes the generic SendRequest raise
        // OnError and return default, which is 0 for int, so that case does not reach the throw
        // below.
        int res = SendRequest<int>("setloglevel", jsonLogLevel);
        if (res != 0)
        {
            throw new OperationFailedException("Couldn't set loglevel");
        }
    }

    public void LogExtraInfo()
    {
        Log.Trace("log-extra-info"); // Don't include parameters as it might contain credentials
        // Uses a 1000 ms timeout instead of the default, and swallows every failure. A transport
        // failure has already closed the link and raised Disconnected inside SendRequest before
        // this warning is logged.
        try
        {
            // The driver log-extra-info does a sync call to a DNS host, so an RPC timeout is expected here
            // if the response comes after.
            SendRequest("log-extra-info", null, 1000);
        }
        catch (Exception)
        {
            Log.Warn("Failed to request logging of extra information.");
        }
    }

    /// <summary>
    /// Shared by the RPC link's disconnect event, Close, and every failed send.
    /// </summary>
    private void HandleDisconnect()
    {
        SetStatus(VpnDriverCommunicationStatus.Disconnected);
        MumRemoveMapping();
    }

    private void SetStatus(VpnDriverCommunicationStatus status)
    {
        NotifyOnStatusChanged(status);
    }

    private void SendNotification(string method, object? parameter)
    {
        // Unlike the non-generic SendRequest, a failure here does not close the RPC link. The
        // rethrown IOException keeps only the message. Exception types outside the filter
        // propagate unchanged.
        try
        {
            _rpc.Notification(method, parameter);
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException )
        {
            HandleDisconnect();
            throw new IOException(e.Message);
        }
    }

    // If timeoutMilliseconds is not set, it will use the default timeout, which is 20000ms.
    private void SendRequest(string method, object? parameters, int? timeoutMilliseconds = null)
    {
        try
        {
            // Catch order matters. An AggregateException that wraps a RemoteInvocationException is
            // a driver-side error: it is reported through OnError and rethrown as RpcException,
            // and the link stays open. Any other AggregateException falls through to the transport
            // clause.
            _rpc.Request(method, parameters, timeoutMilliseconds);
        }
        catch (AggregateException e) when (e.InnerException is RemoteInvocationException remoteInvocationException)
        {
            HandleError((VpnErrorCode)remoteInvocationException.ErrorCode, remoteInvocationException.Message);
            throw new RpcException(new RpcError { Code = remoteInvocationException.ErrorCode, Message = remoteInvocationException.Message });
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException )
        {
            // Only this send path closes the link on transport failure.
            _rpc?.Close();
            HandleDisconnect();
            throw new IOException(e.Message);
        }
    }

    /// <summary>
    /// Unlike the non-generic overload, this one catches RemoteInvocationException unwrapped and
    /// returns default instead of throwing. Because of params, a single argument is sent inside an
    /// array.
    /// </summary>
    private T SendRequest<T>(string method, params object[] parameters)
    {
        T returnValue;

        try
        {
            returnValue = _rpc.Request<T>(method, parameters);
        }
        catch (RemoteInvocationException e)
        {
            HandleError((VpnErrorCode)e.ErrorCode, e.Message);
            return default!;
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
        {
            HandleDisconnect();
            throw new IOException(e.Message);
        }

        return returnValue;
    }

    public void HandleOnLogDelegate(string logMessage)
    {
        Log.Debug($"Log:{logMessage}");
    }

    public void HandleError(VpnErrorCode vpnErrorCode, string message)
    {
        OnError?.Invoke(vpnErrorCode, message);
    }

    /// <summary>
    /// Builds the Sites object from the dictionary and forwards it with both addresses. The JSON
    /// dump is built only when debug logging is on.
    /// </summary>
    public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string? ip4, string? ip6)
    {
        if (Log.IsDebugEnabled)
        {
            string sitesString = Json.Serializer.ToJson(sites);
            Log.Debug($"OnStatus: '{sitesString}'");
        }
        NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
    }

    public void SendToMessage(VpnDriverControlChannelMessageContract contract)
    {
        if (Log.IsTraceEnabled)
        {
            Log.Trace($"'{Json.Serializer.ToJson(contract)}'");
        }

        // Any Id the caller set is replaced with this fixed value before sending.
        contract.Id = "staticid";
        SendNotification("send-to", contract);
    }

    public void HandleOnSendToMessage(string id, string siteId, object message)
    {
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"'{id}', '{siteId}', '{Json.Serializer.ToJson(message)}'");
        }

        OnSendToMessageReceived?.Invoke(siteId, message);
    }

    public void HandleOnSendToError(string id, string siteId)
    {
        Log.Debug($"'{id}', '{siteId}'");
        OnSendToErrorReceived?.Invoke(siteId);
    }

    /// <summary>
    /// SendNotification has already raised Disconnected before the IOException arrives here, so
    /// only a warning is added.
    /// </summary>
    public void HandleHello()
    {
        try
        {
            SendNotification("hello", null);
        }
        catch (IOException e)
        {
            Log.Warn($"Unable to send notification '{e.Message}'");
        }
    }

    private void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
    {
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
    }

    private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
    {
        OnStatusChanged?.Invoke(status);
    }

    public delegate void PauseOrResumeDelegate(bool pause);

    public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
}
