/*
 * Keeps one session's pending actions in a locked list, which both the tick and the UI connection
 * change. A request adds an action and raises the async update event. When a configurator manager
 * is given, it also answers a fresh login form in the background. Removals notify only when
 * something was actually removed. Launching a shortcut sends web links to the UI and then awaits
 * every launch handler. Changes in the shortcut store make the UI re-read the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// One session's actions waiting for the user. Requests come from the login handlers and the user
/// action logic on the tick, answers from the UI's connection, so the list is guarded by a lock and
/// events are raised outside of it.
/// </summary>
public class ActionCenter : IActionCenter
{
    private readonly object _lock = new();
    private readonly List<IAction> _actions = new();
    private readonly IConfiguratorManager _configuratorManager;

    /// <summary>
    /// With a configurator manager, login forms that wait for the user are answered with its data
    /// (a client without a user).
    /// </summary>
    public ActionCenter(IConfiguratorManager configuratorManager = null)
    {
        _configuratorManager = configuratorManager;
        // The property initializer has already run by now, so the store exists and can be
        // subscribed to here.
        AppShortcutStore.OnShortcutsChanged += () => OnSendCurrentState?.Invoke();
    }

    public AppShortcutStore AppShortcutStore { get; } = new();

    public event Action OnSendCurrentState;
    public event Action<string, Guid?> OnSendSamlLink;
    public event Action<string> OnSendWeblink;
    public event Func<Task> OnPendingConsumerActionsUpdatedAsync;
    public event Action<string, string> OnMessageOfTheDayConfirmed;
    public event Func<string, string, bool, Task> OnAppShortcutLaunchedAsync;

    public List<IAction> GetPendingConsumerActions()
    {
        lock (_lock)
        {
            // Returns a copy, so callers can enumerate it while other threads add or remove
            // actions.
            return _actions.ToList();
        }
    }

    public IUserAction GetUserActionFromId(string id)
    {
        lock (_lock)
        {
            // The null check stops a pending action without an id from matching when the id asked
            // for is null.
            return _actions.OfType<IUserAction>().FirstOrDefault(action => action.Id != null && action.Id == id);
        }
    }

    public async Task RequestNewInputAsync(IAction action)
    {
        lock (_lock)
        {
            if (!_actions.Contains(action))
            {
                // If a user action with id "x" is requested twice as two objects, the first is
                // dropped and only the newest stays.
                if (action is IUserAction { Id: not null } userAction)
                {
                    _actions.RemoveAll(pending => pending is IUserAction other && other.Id == userAction.Id);
                }
                _actions.Add(action);
            }
        }

        Log.Debug($"Input requested for '{action.Type}'");
        await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);

        // An answer after an error would only repeat it, so a failed form waits.
        if (_configuratorManager != null && action is LoginAction { Authenticating: false, ErrorMessage: null } loginAction)
        {
            // Not awaited, so the request returns without waiting for the configurator; a failure
            // is caught and logged inside, because nothing observes this task.
            _ = Task.Run(() => AnswerFromConfigurationAsync(loginAction));
        }
    }

    private async Task AnswerFromConfigurationAsync(LoginAction loginAction)
    {
        try
        {
            await loginAction.ServiceResponseAsync(_configuratorManager).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Only logged: the form stays pending for a later answer.
            Log.Warn($"Login '{loginAction.Type}' cannot be answered from the configuration: {e.Message}");
        }
    }

    public async Task RemoveRequestAsync(IAction action, bool notify)
    {
        bool removed;
        lock (_lock)
        {
            removed = _actions.Remove(action);
        }

        // The UI is told only when the action was really pending and the caller asked for it.
        if (removed && notify)
        {
            await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
        }
    }

    public async Task RemoveRequestsAsync(Type type)
    {
        int removed;
        lock (_lock)
        {
            // IsInstanceOfType also matches subclasses, so removing LoginAction drops forms of
            // every derived type.
            removed = _actions.RemoveAll(type.IsInstanceOfType);
        }

        if (removed > 0)
        {
            Log.Debug($"Removed {removed} pending '{type.Name}' action(s)");
            await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
        }
    }

    public void ResetLoginActionProcessing()
    {
        lock (_lock)
        {
            foreach (var loginAction in _actions.OfType<ILoginAction>())
            {
                loginAction.Authenticating = false;
            }
        }

        // Only the flags changed, not the list, so a plain re-read of the state is enough.
        OnSendCurrentState?.Invoke();
    }

    public void SendSamlLink(string url, Guid? liveAppInstance) => OnSendSamlLink?.Invoke(url, liveAppInstance);

    public void SendWeblink(string url) => OnSendWeblink?.Invoke(url);

    public void ConfirmMessageOfTheDay(string collective, string message) => OnMessageOfTheDayConfirmed?.Invoke(collective, message);

    /// <summary>
    /// Web links are handed to the UI to open; any other scheme cannot be opened from here and is
    /// reported as a failed launch.
    /// </summary>
    public async Task<bool> LaunchAppShortcutAsync(string id)
    {
        var shortcut = AppShortcutStore.Find(id);
        if (shortcut == null)
        {
            Log.Warn($"No app shortcut with id '{id}'");
            return false;
        }

        var succeeded = Uri.TryCreate(shortcut.Uri, UriKind.Absolute, out var uri) &&
                        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        if (succeeded)
        {
            SendWeblink(shortcut.Uri);
        }

        Log.Info($"App shortcut '{shortcut.Name}' launched: {succeeded}");
        if (OnAppShortcutLaunchedAsync != null)
        {
            // Each handler is awaited in turn. Invoking the delegate directly would return only
            // the last handler's task.
            foreach (Func<string, string, bool, Task> handler in OnAppShortcutLaunchedAsync.GetInvocationList())
            {
                await handler(shortcut.Uri, shortcut.Source, succeeded).ConfigureAwait(false);
            }
        }

        // True whenever the shortcut exists, even if it could not be opened; that outcome reaches
        // only the handlers.
        return true;
    }

    public async Task CleanUpAsync()
    {
        lock (_lock)
        {
            _actions.Clear();
        }

        // Raised even when the list was already empty.
        await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
    }
}
