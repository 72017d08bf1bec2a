using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// An action that shows a busy state while its answer is being processed; login forms are built on
/// it. It has no id: there is one pending login form per session.
/// </summary>
public abstract class ProcessingAction : UserAction
{
    public override string Type => GetType().Name;

    public bool Processing { get; set; }

    /// <summary>
    /// The error a logout left, shown on the login form until the next attempt.
    /// </summary>
    public ErrorMessage LogoutErrorMessage { get; set; }

    public Task SubmitWithProcessingAsync()
    {
        Processing = true;
        return SubmitAsync();
    }

    public void RemoveErrorMessage()
    {
        ErrorMessage = null;
        LogoutErrorMessage = null;
    }
}
