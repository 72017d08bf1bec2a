/*
 * Drives a SAML sign-in in two rounds. In the first round it fetches the provider's redirect URL
 * when no token is held and tries the controller login. If that login is not accepted and no error
 * was recorded, it creates a provider handler whose token renewal calls back into
 * HandleSamlHandlerInputAsync. That callback sets _tryProviderLogin and signals NeedsProcessing,
 * so the next HandleInputAsync round validates again with the new token. A failure in that second
 * round sets an error and discards the token; a success finishes through FinishAsync, whose
 * CleanUpAsync resets the shared flags.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
{
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly SamlProvider _samlProvider;
    /// <summary>
    /// Non-null only while a provider login is running. HandleInputAsync uses null to decide
    /// between starting a new provider login and retrying the open one.
    /// </summary>
    private ProviderHandler _providerHandler;
    /// <summary>
    /// Marks the second round, where a failed validation is final instead of starting another
    /// provider login.
    /// </summary>
    private bool _tryProviderLogin;

    public ConnectSamlLoginHandler(LoginData loginData, App.AppSettings appSettings, Controller.ControllerLoginApi controllerLoginApi,
        Ui.Interfaces.IActionCenter actionCenter, ProviderHandlerFactory providerHandlerFactory)
        : base(loginData, appSettings, controllerLoginApi, actionCenter, new Resources.AuthenticationDisplayMessages(Resources.DisplayMessages.SamlFailed))
    {
        _providerHandlerFactory = providerHandlerFactory;
        // The cast throws if the login data holds any other provider type.
        _samlProvider = (SamlProvider)loginData.IdentityProvider;
    }

    protected override async Task HandleCancelAsync(ExternalLoginAction action)
    {
        // Cancel acts only while the provider login is open; once the callback has set
        // _tryProviderLogin, a cancel is ignored.
        if (!_tryProviderLogin && action.LoginInProgress)
        {
            CleanProviderHandler();
            action.LoginInProgress = false;
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    protected override Task DefaultActionDataAsync(ExternalLoginAction action)
    {
        action.Provider = _samlProvider.Name;
        return Task.CompletedTask;
    }

    protected override Task CleanUpAsync(ExternalLoginAction action)
    {
        CleanProviderHandler();
        // FinishAsync calls this before HandleInputAsync reaches its branch checks. After a
        // successful validation the flag is therefore false, and the error branch for
        // _tryProviderLogin is skipped.
        _tryProviderLogin = false;
        return Task.CompletedTask;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && AppSettings.AutoSaml;

    protected override void RemoveErrorMessages(ExternalLoginAction action)
    {
    }

    private async Task HandleExceptionsThatCanBeRetriedAsync(ExternalLoginAction action)
    {
        // With authenticating true, the request still reaches the UI even though AutoLoginOngoing
        // suppresses plain requests.
        action.AutoLoginOngoing = true;
        await RequestNewInputAsync(action, true).ConfigureAwait(false);
    }

    protected override async Task HandleInputAsync(ExternalLoginAction action)
    {
        try
        {
            if (string.IsNullOrEmpty(_samlProvider.Token))
            {
                var loginContract = await FetchProviderDetailsAsync().ConfigureAwait(false);
                _samlProvider.RedirectUrl = loginContract.RedirectUrl;
            }
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("SAML login aborted due to collective failover during provider details fetch.");
            return;
        }
        catch (IOErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            // During auto login the exception is rethrown so AutoLoginAsync stops; otherwise the
            // error stays on the action and validation still runs.
            if (AutoLoginOngoing)
            {
                await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
                throw;
            }
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to download additional provider details: '{e.Message}'");
            action.ErrorMessage = new ErrorMessage(Resources.DisplayMessages.InternalError);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // Input that arrives while the provider login is open and not yet called back reopens the
        // same handler with Retry.
        if (_providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
        {
            await RequestNewInputAsync(action).ConfigureAwait(false);
            try
            {
                ((SamlHandler)_providerHandler).Retry(_samlProvider, action.LiveAppInstance);
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"SAML retry failed '{e.Message}'");
                
                action.ErrorMessage = e.ErrorMessage;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }

            return;
        }

        bool loginValidated;
        try
        {
            loginValidated = await ValidateLoginAsync(action);
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("SAML login aborted due to collective failover during login validation.");
            return;
        }
        // First-round path: the controller did not accept the login, so a provider login starts
        // unless validation already stored an error.
        if (_providerHandler == null && !loginValidated && !_tryProviderLogin)
        {
            if (action.ErrorMessage.HasError())
            {
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            action.LoginInProgress = true;
            _providerHandler = _providerHandlerFactory.CreateProviderHandler(_samlProvider)!;
            try
            {
                // The callback makes the next HandleInputAsync round take the _tryProviderLogin
                // path.
                await _providerHandler.RenewTokenAsync(async () =>
                {
                    await HandleSamlHandlerInputAsync(action).ConfigureAwait(false);
                }, action.LiveAppInstance, false, AutoLoginOngoing)
                    .ConfigureAwait(false);
            }
            catch (IOErrorMessageException e)
            {
                Log.Warn($"SAML login failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    action.AutoLoginOngoing = true;
                    await RequestNewInputAsync(action, true).ConfigureAwait(false);
                    throw;
                }

                // Outside auto login the failed provider login is dropped, so the next input can
                // start a fresh one.
                action.LoginInProgress = false;
                CleanProviderHandler();
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"SAML login failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                action.LoginInProgress = false;
                CleanProviderHandler();
            }

            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
        else if (_tryProviderLogin)
        {
            // The new token did not validate, so state is reset and a generic message is used
            // unless validation supplied one.
            action.LoginInProgress = false;
            _tryProviderLogin = false;

            if (!action.ErrorMessage.HasError())
            {
                action.ErrorMessage = new ErrorMessage(Resources.DisplayMessages.PleaseContactYourAdministrator);
            }

            CleanProviderHandler();
            _samlProvider.DiscardToken(false);
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    private async Task HandleSamlHandlerInputAsync(ExternalLoginAction action)
    {
        // Set before the handler is dropped so the next round takes the second-round path.
        // RequireProcessing then ends the awaited call with NeedsProcessing.
        _tryProviderLogin = true;
        action.LoginInProgress = false;
        CleanProviderHandler();
        await RequestNewInputAsync(action, true).ConfigureAwait(false);
        RequireProcessing();
    }

    private void CleanProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }

    private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
    {
        try
        {
            await LoginAsync().ConfigureAwait(false);
            await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
            return true;
        }
        catch (HttpSeeOtherException)
        {
            // Returns false with no error message, which is the case that lets HandleInputAsync
            // start the provider login.
            return false;
        }
        catch (OnBoardingOtpException e)
        {
            try
            {
                // Retries once with the controller's username; the recursive call skips this
                // branch because Username is then set.
                if (!string.IsNullOrEmpty(e.Username) && string.IsNullOrEmpty(_samlProvider.Username))
                {
                    Log.Info("Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                    _samlProvider.Username = e.Username;
                    return await ValidateLoginAsync(action);
                }

                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
                
                return true;
            }
            catch (ErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
            }
        }
        catch (IOErrorMessageException e)
        {
            if (AutoLoginOngoing)
            {
                action.ErrorMessage = e.ErrorMessage;
                action.AutoLoginOngoing = true;
                await RequestNewInputAsync(action, true).ConfigureAwait(false);
                throw;
            }
            action.ErrorMessage = e.ErrorMessage;

            return false;
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
        }

        return false;
    }
}
