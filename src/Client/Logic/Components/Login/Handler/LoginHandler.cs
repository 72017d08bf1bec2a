/*
 * Base for login handlers that expose one action object to the UI and report each outcome through
 * a TaskCompletionSource. StartAsync subscribes to the action's input and cancel events, requests
 * input and waits. Input completes the task with NeedsProcessing, after which ProcessAsync creates
 * a fresh task source and runs the subclass's HandleInputAsync. FinishAsync unsubscribes, cleans
 * up, removes the UI request and sets the result. AutoLoginAsync runs HandleInputAsync once
 * without event handlers, while RequestNewInputAsync drops requests that are not authenticating.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler;

public abstract class LoginHandler<T> : ILoginHandler, IAsyncDisposable where T : class, ILoginAction, new()
{
    protected readonly IActionCenter ActionCenter;
    
    private readonly T _consumerLoginAction;

    /// <summary>
    /// Results arrive through TrySetResult, so whichever of RequireProcessing or FinishAsync comes
    /// first wins and later calls are ignored.
    /// </summary>
    private TaskCompletionSource<LoginHandlerResult> _taskSource;

    /// <summary>
    /// While true, RequestNewInputAsync forwards only requests made with authenticating true.
    /// </summary>
    protected bool AutoLoginOngoing;
    protected LoginHandler(IActionCenter actionCenter)
    {
        ActionCenter = actionCenter;

        _consumerLoginAction = new T();
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
    }

    protected abstract bool CanAutoLogin(bool allowAutoLogin);

    public async Task<(bool handledSuccessfully, LoginHandlerResult loginResult)> AutoLoginAsync(bool allowAutoLogin)
    {
        LoginHandlerResult loginResult = null;
        if (!CanAutoLogin(allowAutoLogin))
        {
            Log.Debug("Autologin not possible");
            return (false, loginResult);
        }
        
        AutoLoginOngoing = true;
        await DefaultActionDataAsync(_consumerLoginAction).ConfigureAwait(false);
        _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);
        await RequestNewInputAsync(_consumerLoginAction, authenticating: true).ConfigureAwait(false);
        
        // Runs inline with no UI events attached. An exception from HandleInputAsync ends
        // AutoLoginOngoing and passes to the caller.
        try
        {
            await HandleInputAsync(_consumerLoginAction);
        }
        finally
        {
            AutoLoginOngoing = false;
        }

        _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);
        // HandleInputAsync returned without finishing or asking for processing, so the caller gets
        // the Login state with the action's error.
        if (!_taskSource.Task.IsCompleted)
        {
            Log.Debug("Task could not complete on autologin");
            loginResult = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);
            return (false, loginResult);
        }

        try
        {
            loginResult = await _taskSource.Task;
            Log.Debug($"Task completed on autologin with next state '{loginResult}'");
            // NeedsProcessing still requires input, so it counts as not handled even though a
            // result exists.
            return (loginResult.LoginState != LoginState.NeedsProcessing, loginResult);
        }
        catch (TaskCanceledException)
        {
            return (false, loginResult);
        }
    }

    protected abstract Task HandleInputAsync(T action);

    protected abstract Task DefaultActionDataAsync(T action);

    public async Task<LoginHandlerResult> StartAsync()
    {
        await DefaultActionDataAsync(_consumerLoginAction).ConfigureAwait(false);

        _consumerLoginAction.OnUserInputAsync += HandleLoginActionInputAsync;

        _consumerLoginAction.OnCancelAsync += HandleLoginActionCancelAsync;
        
        await RequestNewInputAsync(_consumerLoginAction).ConfigureAwait(false);

        _consumerLoginAction.LogoutErrorMessage = null;

        // Ends on user input (NeedsProcessing), on GoToLogin, or when a subclass calls
        // FinishAsync.
        return await _taskSource.Task.ConfigureAwait(false);
    }

    public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null)
    {
        Log.Info($"User input required for '{GetType().Name}'.");
        _consumerLoginAction.ErrorMessage = errorMessage;
        _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;
        return StartAsync();
    }

    protected abstract Task HandleCancelAsync(T action);

    public async Task<LoginHandlerResult> ProcessAsync()
    {
        RemoveErrorMessagesInternal(_consumerLoginAction);

        // A fresh source keeps this round from returning the NeedsProcessing result that ended the
        // previous await.
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        await HandleInputAsync(_consumerLoginAction);

        return await _taskSource.Task;
    }

    private async Task HandleLoginActionInputAsync()
    {
        if (_consumerLoginAction.GoToLogin)
        {
            await FinishAsync(LoginState.Login).ConfigureAwait(false);
            return;
        }

        Log.Debug("Process new action data");

        await RequestNewInputAsync(_consumerLoginAction, authenticating: true).ConfigureAwait(false);
        // Input is not handled inside the event; the awaited call ends with NeedsProcessing
        // instead.
        RequireProcessing();
    }

    protected void RequireProcessing()
    {
        _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
    }

    private async Task HandleLoginActionCancelAsync()
    {
        Log.Debug("Process cancel for action");

        await RequestNewInputAsync(_consumerLoginAction, authenticating: true).ConfigureAwait(false);

        await HandleCancelAsync(_consumerLoginAction).ConfigureAwait(false);
    }

    public virtual async ValueTask DisposeAsync()
    {
        // If the task already has a result, the Setup result is ignored, but unsubscribing,
        // cleanup and request removal still run.
        await FinishAsync(LoginState.Setup).ConfigureAwait(false);
    }

    protected Task FinishAsync(LoginState state)
    {
        return FinishAsync(new LoginHandlerResult(state));
    }

    protected async Task FinishAsync(LoginHandlerResult result)
    {
        Log.Debug($"Finish handler with new state '{result.LoginState}'");
        // Unsubscribing first keeps further UI events from reaching a finished handler.
        _consumerLoginAction.OnUserInputAsync -= HandleLoginActionInputAsync;
        _consumerLoginAction.OnCancelAsync -= HandleLoginActionCancelAsync;

        await CleanUpAsync(_consumerLoginAction).ConfigureAwait(false);
        await ActionCenter.RemoveRequestAsync(_consumerLoginAction, true).ConfigureAwait(false);
        
        _taskSource.TrySetResult(result);
    }

    protected virtual Task CleanUpAsync(T action) => Task.CompletedTask;

    protected async Task RequestNewInputAsync(T action, bool authenticating = false)
    {
        // Example: during auto login, RequestNewInputAsync(action) returns without touching the
        // UI, while RequestNewInputAsync(action, true) sets Authenticating and forwards the
        // request.
        if (AutoLoginOngoing && !authenticating)
        {
            Log.Debug("No action data requested because autostart is ongoing");
            return;
        }

        Log.Debug($"Request new data for action '{action.PrintClassName()}'");
        action.Authenticating = authenticating;
        await ActionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    protected abstract void RemoveErrorMessages(T action);

    private void RemoveErrorMessagesInternal(T action)
    {
        // The shared ErrorMessage is cleared here, so subclasses clear only their own extra
        // messages.
        action.ErrorMessage = null;

        RemoveErrorMessages(action);
    }
}

/// <summary>
/// Passes the next login state and an optional error message from a handler to its caller.
/// </summary>
public class LoginHandlerResult
{
    public LoginHandlerResult(LoginState loginState, ErrorMessage errorMessage = null)
    {
        LoginState = loginState;
        ErrorMessage = errorMessage;
    }

    public LoginState LoginState { get; }
    public ErrorMessage ErrorMessage { get; }
}
