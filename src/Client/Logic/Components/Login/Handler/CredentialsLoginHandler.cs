/*
 * Handles the username and password sign-in step for the credential provider.
 * DefaultActionDataAsync fills the form from stored credentials when keep-me-signed-in is allowed.
 * HandleInputAsync puts either the stored or the typed credentials on the provider and runs the
 * login. StoreCredentials, passed as a callback to the login, saves or removes credentials
 * according to remember me. The other callback clears UseStoredCredentials, so the next input uses
 * the typed fields.
 */
using System.Threading.Tasks;
using Shared.Base.Utility;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Sign-in with username and password. With remember me the credentials are kept in the secure
/// storage under the profile's id, which allows auto sign-in, unless the controller's policy
/// disables keep-me-signed-in.
/// </summary>
public class CredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
{
    private readonly CredentialProvider _credentialProvider;
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;

    public CredentialsLoginHandler(LoginData loginData, AppSettings appSettings, ControllerLoginApi controllerLoginApi,
        IActionCenter actionCenter, ISecureStorage secureStorage, ISettingsManager settingsManager)
        : base(loginData, appSettings, controllerLoginApi, actionCenter, new AuthenticationDisplayMessages(DisplayMessages.InvalidPassword))
    {
        // The cast needs the login data's provider to be a CredentialProvider; any other type
        // throws InvalidCastException here.
        _credentialProvider = (CredentialProvider)loginData.IdentityProvider;
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
    }

    private string ProfileId => _settingsManager.Profile;

    /// <summary>
    /// Only an explicit Disabled blocks it; any other Toggle value allows keeping credentials.
    /// </summary>
    private bool KeepMeSignedInAllowed => LoginData.ForceKeepMeSignedIn != Toggle.Disabled;

    /// <summary>
    /// When keep-me-signed-in is disabled the storage is not read at all, so any credentials
    /// already stored are ignored.
    /// </summary>
    private bool HasStoredCredentials => KeepMeSignedInAllowed && _secureStorage.TryFetchCredentials(ProfileId, out _, out _);

    protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && HasStoredCredentials;

    protected override Task DefaultActionDataAsync(CredentialsLoginAction action)
    {
        string username = null;
        // username stays null unless the fetch succeeds; only the username reaches the form, never
        // the password.
        var stored = KeepMeSignedInAllowed && _secureStorage.TryFetchCredentials(ProfileId, out username, out _);
        action.Username = stored ? username : _credentialProvider.Credentials?.Username;
        action.UseStoredCredentials = stored;
        // Stored credentials force the box on; otherwise the provider's last choice is shown.
        action.RememberMe = stored || _credentialProvider.RememberMe;
        return Task.CompletedTask;
    }

    protected override async Task HandleInputAsync(CredentialsLoginAction action)
    {
        // Stored credentials are read again when the form is sent; if they are gone by then, the
        // typed fields are used instead.
        if (action.UseStoredCredentials && _secureStorage.TryFetchCredentials(ProfileId, out var username, out var password))
        {
            _credentialProvider.Credentials = new Credentials(username, new SecureBytes(password, AppSettings.CryptoKey));
        }
        else
        {
            _credentialProvider.Credentials = new Credentials(action.Username, action.Password?.Clone());
        }
        // Remember me is kept only when policy allows it, so StoreCredentials removes stored
        // credentials under a disabled policy.
        _credentialProvider.RememberMe = action.RememberMe && KeepMeSignedInAllowed;

        await LoginAndFinishAsync(action, _ => StoreCredentials(), () => action.UseStoredCredentials = false).ConfigureAwait(false);
    }

    protected override Task HandleCancelAsync(CredentialsLoginAction action) => RequestNewInputAsync(action);

    protected override void RemoveErrorMessages(CredentialsLoginAction action)
    {
    }

    private void StoreCredentials()
    {
        var credentials = _credentialProvider.Credentials;
        // Either saves under the profile id or removes, so unticking remember me deletes
        // credentials stored earlier.
        if (_credentialProvider.RememberMe && credentials != null)
        {
            _secureStorage.StoreCredentials(ProfileId, credentials.Username, credentials.Password);
        }
        else
        {
            _secureStorage.RemoveCredentials(ProfileId);
        }
    }
}
