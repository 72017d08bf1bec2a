using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Something pending for the user: a login form or a user action. The UI answers it with
/// SubmitAsync (after filling in its fields) or CancelAsync; whoever requested it listens to the
/// matching event.
/// </summary>
public interface IAction
{
    string Type { get; }
    ErrorMessage ErrorMessage { get; set; }

    event Func<Task> OnUserInputAsync;
    event Func<Task> OnCancelAsync;

    Task SubmitAsync();
    Task CancelAsync();
}
