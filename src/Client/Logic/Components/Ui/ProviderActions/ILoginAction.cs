using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A login form. GoToLogin is set when the user chose to go back to the first sign-in step.
/// </summary>
public interface ILoginAction : IAction
{
    bool Authenticating { get; set; }
    bool GoToLogin { get; }
    ErrorMessage LogoutErrorMessage { get; set; }

    void RemoveErrorMessage();
}
