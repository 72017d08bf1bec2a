using System;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Makes the login logic of one session and the login handler for each sign-in step: the first
/// step by the kind of the identity provider, then the on-boarding OTP step.
/// </summary>
public class LoginLogicFactory
{
    private readonly IActionCenter _actionCenter;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly AppSettings _appSettings;
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;
    private readonly ProviderHandlerFactory _providerHandlerFactory;

    public LoginLogicFactory(IActionCenter actionCenter, ControllerLoginApi controllerLoginApi, AppSettings appSettings,
        ISecureStorage secureStorage, ISettingsManager settingsManager, ProviderHandlerFactory providerHandlerFactory)
    {
        _actionCenter = actionCenter;
        _controllerLoginApi = controllerLoginApi;
        _appSettings = appSettings;
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
        _providerHandlerFactory = providerHandlerFactory;
    }

    /// <summary>
    /// shouldAutoLogin is asked when the sign-in starts; an SSO client always tries to sign in on
    /// its own.
    /// </summary>
    public LoginLogic Create(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso)
    {
        return new LoginLogic(this, loginData, shouldAutoLogin, isSso);
    }

    public ILoginHandler CreateLoginHandler(LoginData loginData)
    {
        return loginData.IdentityProvider switch
        {
            SamlProvider => new ConnectSamlLoginHandler(loginData, _appSettings, _controllerLoginApi, _actionCenter, _providerHandlerFactory),
            CertificateProvider => new CertificateLoginHandler(loginData, _appSettings, _controllerLoginApi, _actionCenter),
            CredentialProvider => new CredentialsLoginHandler(loginData, _appSettings, _controllerLoginApi, _actionCenter, _secureStorage, _settingsManager),
            _ => throw new ProviderNotSupportedException($"Identity provider '{loginData.IdentityProvider}' is not supported")
        };
    }

    public ILoginHandler CreateOnBoardingOtpHandler(LoginData loginData)
    {
        return new OnBoardingOtpLoginHandler(loginData, _appSettings, _controllerLoginApi, _actionCenter);
    }
}
