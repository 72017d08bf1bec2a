using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The collective's message of the day, shown full screen after sign-in until the user confirms it.
/// </summary>
public class MotdConsumable : IConsumable
{
    private MotdConsumable(string collective, string message)
    {
        Collective = collective;
        Message = message;
    }

    public string Collective { get; }
    public string Message { get; }

    public static MotdConsumable GetFullScreen(string collective, string message) => new(collective, message);

    public IUserAction CreateUserAction() => new MessageOfTheDayAction(Collective, Message);
}
