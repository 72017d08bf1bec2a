using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// A login handler that signs in at the session's controller. The controller is connected on
/// first use, with the CA certificate stored when the profile was added.
/// </summary>
public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
{
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly AuthenticationDisplayMessages _displayMessages;

    protected ConnectLoginHandler(LoginData loginData, AppSettings appSettings, ControllerLoginApi controllerLoginApi,
        IActionCenter actionCenter, AuthenticationDisplayMessages displayMessages) : base(actionCenter)
    {
        LoginData = loginData;
        AppSettings = appSettings;
        _controllerLoginApi = controllerLoginApi;
        _displayMessages = displayMessages;
    }

    protected LoginData LoginData { get; }

    protected AppSettings AppSettings { get; }

    /// <summary>
    /// Gets the claims token, the entitlement tokens and the VPN certificate.
    /// </summary>
    protected async Task LoginAsync()
    {
        ConnectController();
        await _controllerLoginApi.LoginAsync(LoginData, _displayMessages).ConfigureAwait(false);
    }

    /// <summary>
    /// Signs in and finishes the login, or goes on to the on-boarding OTP when the controller asks
    /// for one; a refused sign-in is shown on the action. accepted runs once the controller took
    /// the sign-in (true when the OTP is still to come), refused before the action is shown again.
    /// </summary>
    protected async Task LoginAndFinishAsync(T action, Action<bool> accepted, Action refused = null)
    {
        try
        {
            await LoginAsync().ConfigureAwait(false);
            accepted(false);
            await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
        }
        catch (OnBoardingOtpException)
        {
            accepted(true);
            try
            {
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info($"Login with '{action.PrintClassName()}' aborted due to collective failover.");
        }
        catch (IOErrorMessageException e) when (AutoLoginOngoing)
        {
            // Auto sign-in is tried again later; the UI shows the error meanwhile.
            action.ErrorMessage = e.ErrorMessage;
            action.SetAutoLoginOngoingIfApplicable(true);
            await RequestNewInputAsync(action, true).ConfigureAwait(false);
            throw;
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            refused?.Invoke();
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    protected async Task<ProviderNameObject> FetchProviderDetailsAsync()
    {
        ConnectController();
        return await _controllerLoginApi.GetProviderDetailsAsync(LoginData.IdentityProvider.Name).ConfigureAwait(false);
    }

    protected IOtpSeed InitializeOnBoardingOtpSeed() => _controllerLoginApi.InitializeOnBoardingOtpSeed();

    protected Task LoginWithOnBoardingOtpAsync(string otp, Func<bool> isCanceled) =>
        _controllerLoginApi.LoginWithOnBoardingOtpAsync(LoginData, otp, isCanceled);

    private void ConnectController()
    {
        if (_controllerLoginApi.IsControllerInitialized())
        {
            return;
        }

        _controllerLoginApi.InitializeController(LoginData.ControllerUrl, null, LoginData.IdentityProvider.Name, null,
            out _, out _, out _);
    }
}
