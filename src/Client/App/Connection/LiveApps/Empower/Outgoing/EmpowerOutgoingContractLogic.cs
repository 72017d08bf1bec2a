using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing;

/// <summary>
/// Pushes to one UI connection what the status provider's events say, until disposed.
/// </summary>
public class EmpowerOutgoingContractLogic : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly EmpowerContractSender _sender;
    private readonly Guid _clientSessionId;

    public EmpowerOutgoingContractLogic(StatusProvider statusProvider, EmpowerContractSender sender, Guid clientSessionId)
    {
        _statusProvider = statusProvider;
        _sender = sender;
        _clientSessionId = clientSessionId;

        _statusProvider.OnSendCurrentState += SendCurrentState;
        _statusProvider.OnSendSamlLink += SendSamlLink;
        _statusProvider.OnSendWeblink += SendWeblink;
        _statusProvider.OnSendStoredSettings += SendStoredSettings;
        _statusProvider.OnShutdown += SendShutdown;
        _statusProvider.OnLogout += SendLogout;
        _statusProvider.OnWebStatusUpdated += SendWebStatus;
        _statusProvider.OnPendingConsumerActionsUpdatedAsync += SendPendingActionsAsync;
    }

    private void SendCurrentState() => Send(() => _sender.SendCurrentStateAsync(StateView.ToJson(StateView.Create(_statusProvider))));

    /// <summary>
    /// A link meant for another UI connection is not sent; one without an instance goes to the
    /// connection the status provider picked.
    /// </summary>
    private void SendSamlLink(string url, Guid? instance)
    {
        if (instance == null || instance == _clientSessionId)
        {
            Send(() => _sender.SendSamlLinkAsync(url));
        }
    }

    private void SendWeblink(string url) => Send(() => _sender.SendWeblinkAsync(url));

    private void SendStoredSettings(string secureStorageBlob) => Send(() => _sender.SendStoredSettingsAsync(secureStorageBlob));

    private void SendShutdown() => Send(_sender.SendShutdownAsync);

    private void SendLogout(bool removeCredentials, ErrorMessage errorMessage) =>
        Send(() => _sender.SendLogoutAsync(removeCredentials, errorMessage?.Message));

    private void SendWebStatus() => Send(() => _sender.SendWebStatusAsync(StateView.ToJson(_statusProvider.SessionDetailsHandler.SessionDetails)));

    private Task SendPendingActionsAsync()
    {
        Send(() => _sender.SendPendingActionsAsync(StateView.ToJson(_statusProvider.GetPendingConsumerActions())));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Events come from the tick and the other connections, so nothing waits for the UI here; a
    /// connection that has gone only loses the message.
    /// </summary>
    private static async void Send(Func<Task> send)
    {
        try
        {
            await send().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Debug($"Could not send to the UI: {e.Message}");
        }
    }

    public void Dispose()
    {
        _statusProvider.OnSendCurrentState -= SendCurrentState;
        _statusProvider.OnSendSamlLink -= SendSamlLink;
        _statusProvider.OnSendWeblink -= SendWeblink;
        _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        _statusProvider.OnShutdown -= SendShutdown;
        _statusProvider.OnLogout -= SendLogout;
        _statusProvider.OnWebStatusUpdated -= SendWebStatus;
        _statusProvider.OnPendingConsumerActionsUpdatedAsync -= SendPendingActionsAsync;
    }
}
