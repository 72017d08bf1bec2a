using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Base of everything the UI is asked to answer. The UI fills in the fields of the concrete action
/// and calls SubmitAsync, or CancelAsync to back out; the requester subscribed to the events.
/// </summary>
public abstract class UserAction : IUserAction
{
    protected UserAction()
    {
    }

    protected UserAction(string id, string message, string title, string groupId)
    {
        Id = id;
        Message = message;
        Title = title;
        GroupId = groupId;
    }

    public abstract string Type { get; }
    public string Id { get; }
    public string Message { get; }
    public string Title { get; }
    public string GroupId { get; }
    public bool Active { get; set; }
    public ErrorMessage ErrorMessage { get; set; }

    public event Func<Task> OnUserInputAsync;
    public event Func<Task> OnCancelAsync;

    public Task SubmitAsync() => AsyncEvent.InvokeAsync(OnUserInputAsync);

    public Task CancelAsync() => AsyncEvent.InvokeAsync(OnCancelAsync);
}
