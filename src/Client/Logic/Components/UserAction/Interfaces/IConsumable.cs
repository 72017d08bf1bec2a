using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something to tell or ask the user once the session is logged in. The user action logic shows the
/// action it creates and removes it once the user answered; the action's own handlers do the rest.
/// </summary>
public interface IConsumable
{
    IUserAction CreateUserAction();
}
