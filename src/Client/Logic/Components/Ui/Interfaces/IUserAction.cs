namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// A user action the UI finds by Id. Actions sharing a GroupId are alternatives: answering one
/// ends the others. Active marks the one the user opened.
/// </summary>
public interface IUserAction : IAction
{
    string Id { get; }
    string Message { get; }
    string Title { get; }
    string GroupId { get; }
    bool Active { get; set; }
}
