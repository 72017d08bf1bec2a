using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Runs the contract logics of one UI connection and turns their failures into a response that
/// carries the error message. Calls run side by side: a cancel must reach an answer that is still
/// being checked with the controller.
/// </summary>
public class EmpowerIncomingContractLogic : IDisposable
{
    private readonly StatusProvider _statusProvider;

    public EmpowerIncomingContractLogic(StatusProvider statusProvider)
    {
        _statusProvider = statusProvider;
    }

    public async Task<object> ContractResponseAsync(ContractLogicBase contractLogic)
    {
        try
        {
            return await contractLogic.ExecuteAsync(_statusProvider).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            Log.Info($"'{contractLogic.GetType().Name}' failed: {e.ErrorMessage.Message}");
            return new ResponseContract { ErrorMessage = e.ErrorMessage.Message };
        }
        catch (Exception e)
        {
            Log.Warn($"'{contractLogic.GetType().Name}' failed: {e}");
            return new ResponseContract { ErrorMessage = DisplayMessages.InternalError };
        }
    }

    /// <summary>
    /// A sign-out asked for by the user also forgets the stored credentials.
    /// </summary>
    public void Logout() => _statusProvider.Logout(true);

    public Task SuspendAsync() => _statusProvider.SuspendAsync();

    public void Resume() => _statusProvider.Resume();

    public void Shutdown() => _statusProvider.Shutdown();

    /// <summary>
    /// Holds nothing of the connection; the status provider outlives it.
    /// </summary>
    public void Dispose()
    {
    }
}
