using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// The side that shows the current session's pending actions to the user and routes answers back
/// by id.
/// </summary>
public interface IActionCenterConsumer
{
    List<IAction> GetPendingConsumerActions();
    IUserAction GetUserActionFromId(string id);
}
