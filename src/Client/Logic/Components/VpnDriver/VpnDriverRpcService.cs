/*
 * Maps the JSON-RPC notifications the driver sends, by method name, onto the handlers of the one
 * VpnDriverCommunication it was made with, adding only small conversions.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The notifications the VPN driver sends to the client, handed to VpnDriverCommunication.
/// </summary>
public class VpnDriverRpcService
{
    private readonly VpnDriverCommunication _communication;

    public VpnDriverRpcService(VpnDriverCommunication communication) => _communication = communication;

    /// <summary>
    /// A null site map becomes an empty one, so the handler never sees null; missing address
    /// arguments arrive as null.
    /// </summary>
    [JsonRpcMethod("status")]
    public void Status(Dictionary<string, SiteStatus> sites, string? ip4 = null, string? ip6 = null) =>
        _communication.HandleOnStatusDelegate(sites ?? new Dictionary<string, SiteStatus>(), ip4, ip6);

    /// <summary>
    /// The whole parameter object is read as one contract; only its Id, SiteId and Message are
    /// passed on, and the error variant passes no Message.
    /// </summary>
    [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
    public void SendTo(VpnDriverControlChannelMessageContract contract) =>
        _communication.HandleOnSendToMessage(contract.Id, contract.SiteId, contract.Message);

    [JsonRpcMethod("send-to-error", UseSingleObjectParameterDeserialization = true)]
    public void SendToError(VpnDriverControlChannelMessageContract contract) =>
        _communication.HandleOnSendToError(contract.Id, contract.SiteId);

    /// <summary>
    /// The integer is cast to VpnErrorCode as it stands, so a code without a named member still
    /// passes through.
    /// </summary>
    [JsonRpcMethod("error")]
    public void Error(int code, string message) => _communication.HandleError((VpnErrorCode)code, message);

    [JsonRpcMethod("log")]
    public void LogLine(string message) => _communication.HandleOnLogDelegate(message);

    [JsonRpcMethod("pause")]
    public void Pause(bool pause) => _communication.HandlePauseResume(pause);

    [JsonRpcMethod("network-idle")]
    public void NetworkIdle(uint secondsIdle) => _communication.HandleNetworkIdleStatus(secondsIdle);
}
