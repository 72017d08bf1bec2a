using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;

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
