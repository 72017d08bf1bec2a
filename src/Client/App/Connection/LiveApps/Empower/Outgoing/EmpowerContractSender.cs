/*
 * Turns each outgoing event into a one-way JSON-RPC notification on the shared JsonRpc, with no
 * reply awaited beyond the send itself. Each method wraps its argument in an anonymous object.
 * That object's property name (state, url, actions and so on) becomes the named parameter the UI
 * receives.
 */
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing;

/// <summary>
/// The messages that the service pushes to the UI, as JSON-RPC notifications with named
/// parameters on the connection's JsonRpc.
/// </summary>
public class EmpowerContractSender
{
    private readonly JsonRpc _jsonRpc;

    public EmpowerContractSender(JsonRpc jsonRpc)
    {
        _jsonRpc = jsonRpc;
    }

    public Task SendCurrentStateAsync(JsonNode state) => _jsonRpc.NotifyWithParameterObjectAsync("currentState", new { state });

    public Task SendSamlLinkAsync(string url) => _jsonRpc.NotifyWithParameterObjectAsync("samlLink", new { url });

    public Task SendWeblinkAsync(string url) => _jsonRpc.NotifyWithParameterObjectAsync("webLink", new { url });

    public Task SendStoredSettingsAsync(string storedSettingsBlob) =>
        _jsonRpc.NotifyWithParameterObjectAsync("storedSettings", new { storedSettingsBlob });

    /// <summary>
    /// The only notification without parameters, so it uses plain NotifyAsync.
    /// </summary>
    public Task SendShutdownAsync() => _jsonRpc.NotifyAsync("shutdown");

    public Task SendLogoutAsync(bool removeCredentials, string errorMessage) =>
        _jsonRpc.NotifyWithParameterObjectAsync("logout", new { removeCredentials, errorMessage });

    public Task SendWebStatusAsync(JsonNode sessionDetails) =>
        _jsonRpc.NotifyWithParameterObjectAsync("webStatus", new { sessionDetails });

    public Task SendPendingActionsAsync(JsonNode actions) =>
        _jsonRpc.NotifyWithParameterObjectAsync("pendingActions", new { actions });
}
