using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// A client update offered by the controller: noted when offered, fetched when the user (or a
/// forced update) starts it.
/// </summary>
public interface IVersionUpdateLogic
{
    event Func<UpdateClientResult, Task> UpdateStateChangedAsync;

    bool HasPendingVersionUpdate();

    /// <summary>
    /// Notes the update at the URL; a forced update is fetched at once. False when the URL can't
    /// be used.
    /// </summary>
    Task<bool> TriggerVersionUpdateAsync(string updateUrl, bool forceUpdate);

    /// <summary>
    /// Fetches the noted update; on failure the error message says why.
    /// </summary>
    Task<(bool, ErrorMessage)> StartUpdatingAsync();
}
