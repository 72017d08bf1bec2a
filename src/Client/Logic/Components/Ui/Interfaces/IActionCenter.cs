using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// One session's list of actions waiting for the user, and the links and shortcuts it hands to the
/// UI.
/// </summary>
public interface IActionCenter
{
    AppShortcutStore AppShortcutStore { get; }

    /// <summary>Something changed that only needs the UI to re-read the state.</summary>
    event Action OnSendCurrentState;
    /// <summary>A sign-in link for the browser; the instance is the UI connection that asked, if any.</summary>
    event Action<string, Guid?> OnSendSamlLink;
    event Action<string> OnSendWeblink;
    event Func<Task> OnPendingConsumerActionsUpdatedAsync;
    /// <summary>The user confirmed a message of the day: collective, message.</summary>
    event Action<string, string> OnMessageOfTheDayConfirmed;
    /// <summary>An app shortcut was launched: uri, source, whether the UI could open it.</summary>
    event Func<string, string, bool, Task> OnAppShortcutLaunchedAsync;

    List<IAction> GetPendingConsumerActions();
    IUserAction GetUserActionFromId(string id);

    /// <summary>
    /// Adds the action, or tells the UI it changed when it is already pending. A user action
    /// replaces a pending one with the same id.
    /// </summary>
    Task RequestNewInputAsync(IAction action);
    Task RemoveRequestAsync(IAction action, bool notify);
    /// <summary>Removes every pending action of the given type or a type derived from it.</summary>
    Task RemoveRequestsAsync(Type type);
    /// <summary>Clears the authenticating flag of the pending login actions.</summary>
    void ResetLoginActionProcessing();

    void SendSamlLink(string url, Guid? liveAppInstance);
    void SendWeblink(string url);
    void ConfirmMessageOfTheDay(string collective, string message);
    /// <summary>Opens the shortcut with the given id through the UI; false when there is none.</summary>
    Task<bool> LaunchAppShortcutAsync(string id);

    /// <summary>Drops every pending action, at logout.</summary>
    Task CleanUpAsync();
}
