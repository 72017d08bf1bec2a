using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class ActionExtensions
{
    /// <summary>
    /// The pending login form, or null when the session waits for none.
    /// </summary>
    public static ILoginAction FindFirstLoginAction(this List<IAction> actions)
    {
        return actions.OfType<ILoginAction>().FirstOrDefault();
    }

    /// <summary>
    /// Sets the auto sign-in flag on forms that have one; other forms are left as they are.
    /// </summary>
    public static void SetAutoLoginOngoingIfApplicable(this ILoginAction action, bool autoLoginOngoing)
    {
        if (action is IAuthenticationsAction authenticationsAction)
        {
            authenticationsAction.AutoLoginOngoing = autoLoginOngoing;
        }
    }

    public static string PrintClassName(this ILoginAction action)
    {
        return action.GetType().Name;
    }
}
