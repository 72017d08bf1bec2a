using System;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The controller warned at sign-in that the user's password expires soon.
/// </summary>
public class PasswordWarningConsumable : IConsumable
{
    public PasswordWarningConsumable(string message, DateTime expires)
    {
        Message = message;
        Expires = expires;
    }

    public string Message { get; }
    public DateTime Expires { get; }

    public IUserAction CreateUserAction() => new PasswordExpirationAction(Message, Expires);
}
