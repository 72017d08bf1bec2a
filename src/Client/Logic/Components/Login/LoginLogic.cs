using System;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Runs the sign-in of one session, one login handler at a time. A handler step (auto sign-in, a
/// wait for the user, processing the user's input) runs in the background; each tick looks at
/// whether it finished and starts the next one, so the tick never waits for the user or the
/// controller. ProcessAsync returns true once all tokens are there.
/// </summary>
public class LoginLogic : IAsyncDisposable
{
    /// <summary>
    /// Seconds until an auto sign-in that failed on the network is tried again.
    /// </summary>
    private const double AutoLoginRetrySeconds = 5;

    private readonly LoginLogicFactory _factory;
    private readonly LoginData _loginData;
    private readonly Func<bool> _shouldAutoLogin;
    private readonly bool _isSso;
    private readonly RetryTimer _autoLoginRetryTimer = new(AutoLoginRetrySeconds, RetryTimer.Behavior.Inactive);

    private ILoginHandler _handler;
    private Task<LoginHandlerResult> _step;
    private bool _autoLoginFailed;
    private bool _waitsWithoutAutoLogin;
    private bool _finished;

    public LoginLogic(LoginLogicFactory factory, LoginData loginData, Func<bool> shouldAutoLogin, bool isSso)
    {
        _factory = factory;
        _loginData = loginData;
        _shouldAutoLogin = shouldAutoLogin;
        _isSso = isSso;
    }

    /// <summary>
    /// A logout that removed the credentials or left an error starts without auto sign-in; the
    /// error is shown with the login form.
    /// </summary>
    public async Task<bool> ProcessAsync(ErrorMessage logoutErrorMessage, bool removeCredentials, Time currentTime)
    {
        if (_finished)
        {
            return true;
        }

        // The handler that failed keeps showing its error until the retry starts a fresh one.
        if (_autoLoginFailed && _autoLoginRetryTimer.HasTimedOut(currentTime))
        {
            _autoLoginFailed = false;
            await DisposeHandlerAsync().ConfigureAwait(false);
        }

        // A first step that waits for the user only because auto sign-in was not asked for starts
        // again once it is (the UI's ready comes after the session has started).
        if (_waitsWithoutAutoLogin && !_step.IsCompleted && _shouldAutoLogin())
        {
            await DisposeHandlerAsync().ConfigureAwait(false);
        }

        if (_handler == null)
        {
            _handler = _factory.CreateLoginHandler(_loginData);
            var allowAutoLogin = !removeCredentials && logoutErrorMessage == null && (_isSso || _shouldAutoLogin());
            _waitsWithoutAutoLogin = !removeCredentials && logoutErrorMessage == null && !allowAutoLogin;
            var handler = _handler;
            _step = Task.Run(() => StartAsync(handler, allowAutoLogin, logoutErrorMessage));
        }

        if (_autoLoginFailed || !_step.IsCompleted)
        {
            return false;
        }

        _waitsWithoutAutoLogin = false;
        LoginHandlerResult result;
        try
        {
            result = await _step.ConfigureAwait(false);
        }
        catch (IOErrorMessageException e)
        {
            Log.Info($"Auto sign-in failed, trying again in {AutoLoginRetrySeconds} seconds: {e.Message}");
            _autoLoginFailed = true;
            _autoLoginRetryTimer.RestartTimer(currentTime);
            return false;
        }
        catch (Exception e) when (e is not InvalidOperationException)
        {
            Log.Error($"Sign-in step failed: {e}");
            await SwitchHandlerAsync(_factory.CreateLoginHandler(_loginData), new ErrorMessage(DisplayMessages.InternalError))
                .ConfigureAwait(false);
            return false;
        }

        Log.Debug($"Sign-in step ended with '{result.LoginState}'");
        switch (result.LoginState)
        {
            case LoginState.LoggingIn:
                _finished = true;
                await DisposeHandlerAsync().ConfigureAwait(false);
                return true;
            case LoginState.NeedsProcessing:
                var handler = _handler;
                _step = Task.Run(() => handler.ProcessAsync());
                return false;
            case LoginState.OnBoardingOtp:
                await SwitchHandlerAsync(_factory.CreateOnBoardingOtpHandler(_loginData), null).ConfigureAwait(false);
                return false;
            default:
                // Back to the first sign-in step, with the error that sent the user there.
                await SwitchHandlerAsync(_factory.CreateLoginHandler(_loginData), result.ErrorMessage).ConfigureAwait(false);
                return false;
        }
    }

    /// <summary>
    /// Drops the running sign-in; the next ProcessAsync starts again with a fresh handler.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _autoLoginFailed = false;
        await DisposeHandlerAsync().ConfigureAwait(false);
    }

    private static async Task<LoginHandlerResult> StartAsync(ILoginHandler handler, bool allowAutoLogin, ErrorMessage logoutErrorMessage)
    {
        var (handledSuccessfully, loginResult) = await handler.AutoLoginAsync(allowAutoLogin).ConfigureAwait(false);
        if (handledSuccessfully || loginResult?.LoginState == LoginState.NeedsProcessing)
        {
            return loginResult;
        }

        return await handler.StartAsync(loginResult?.ErrorMessage, logoutErrorMessage).ConfigureAwait(false);
    }

    private async Task SwitchHandlerAsync(ILoginHandler handler, ErrorMessage errorMessage)
    {
        await DisposeHandlerAsync().ConfigureAwait(false);
        _handler = handler;
        _step = Task.Run(() => handler.StartAsync(errorMessage));
    }

    private async Task DisposeHandlerAsync()
    {
        _waitsWithoutAutoLogin = false;
        var handler = _handler;
        _handler = null;
        _step = null;
        if (handler != null)
        {
            await handler.DisposeAsync().ConfigureAwait(false);
        }
    }
}
