/*
 * Exposes the calls a UI front end can make into the client and routes each one to the client's
 * logic. Most public methods follow one pattern: log the call, wrap the arguments in a contract
 * object, wrap that in a matching contract-logic object, and await
 * incomingContractLogic.ContractResponseAsync, returning its result to the caller. A few methods
 * skip the contract path and call incomingContractLogic or the inherited StatusProvider directly.
 * The isWeb flag, fixed at construction, makes NotAllowedOnWeb reject some methods with a
 * StreamJsonRpc LocalRpcException before any work is done. The liveAppInstance id is stamped onto
 * every SAML login contract.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using BrowserInformation = Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts.BrowserInformation;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// Adds the UI-callable methods on top of the handshake base class, from which it takes the
/// StatusProvider used for readiness, settings, logs and banner state.
/// </summary>
public class EmpowerRpcService : EmpowerRpcServiceHandshake
{
    /// <summary>
    /// Receives every contract-logic object built here; its ContractResponseAsync result is what
    /// most methods hand back to the caller.
    /// </summary>
    private readonly EmpowerIncomingContractLogic incomingContractLogic;

    /// <summary>
    /// When true, every method that calls NotAllowedOnWeb throws instead of running; methods
    /// without that call stay open to web clients.
    /// </summary>
    private readonly bool isWeb;
    /// <summary>
    /// Copied into each LoginSamlContract so the SAML logic knows which live app instance started
    /// the login.
    /// </summary>
    private readonly Guid liveAppInstance;

    /// <summary>
    /// The status provider goes to the base class, and the other three values are kept for the
    /// lifetime of the service.
    /// </summary>
    public EmpowerRpcService(StatusProvider statusProvider,
        EmpowerIncomingContractLogic incomingContractLogic, bool isWeb, Guid liveAppInstance) :
        base(statusProvider)
    {
        this.incomingContractLogic = incomingContractLogic;
        this.isWeb = isWeb;
        this.liveAppInstance = liveAppInstance;
    }
    
    /// <summary>
    /// Marks the client ready with the UI's auto-login choice and optional stored settings. For web
    /// clients it then clears any login error, using the same logic as removeLoginErrorAsync.
    /// Unlike the other methods it returns no value.
    /// </summary>
    public async Task readyAsync(bool autoLogin = true, string? storedSettingsBlob = null)
    {
        StatusProvider.Ready(new ReadyParams { AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob });

        // This check reads the client type from the app settings, not the isWeb constructor flag.
        if (StatusProvider.AppSettings.ClientType == ClientType.Web)
        {
            await incomingContractLogic.ContractResponseAsync(
                new RemoveLoginErrorContractLogic(new RespondGenericContract())).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Not gated by NotAllowedOnWeb, so web clients may switch profiles.
    /// </summary>
    public async Task<object> setProfileAsync(string profile)
    {
        Log.Debug($"setProfile to '{profile}'");

        return await incomingContractLogic.ContractResponseAsync(new SetProfileContractLogic(
            new SetProfileContract
            {
                Profile = profile
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Reuses SetProfileContract as the payload; RemoveProfileContractLogic decides that the
    /// profile is removed rather than selected.
    /// </summary>
    public async Task<object> removeProfileAsync(string profile)
    {
        Log.Debug($"removeProfile '{profile}'");
        // The gate runs after the log line, so a rejected web call is still logged before the
        // exception. No contract is built when the call is rejected.
        NotAllowedOnWeb();

        return await incomingContractLogic.ContractResponseAsync(new RemoveProfileContractLogic(
            new SetProfileContract
            {
                Profile = profile
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Desktop-only: a web client gets a "Not allowed" RPC error.
    /// </summary>
    public async Task<object> setAutoStartAsync(bool autoStart)
    {
        Log.Debug($"SetAutoStart to '{autoStart}'");
        NotAllowedOnWeb();

        return await incomingContractLogic.ContractResponseAsync(new SetAutoStartContractLogic(
            new SetAutoStartContract
            {
                AutoStart = autoStart
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Not gated, so web clients may change the auto SAML setting.
    /// </summary>
    public async Task<object> setAutoSamlAsync(bool autoSaml)
    {
        Log.Debug($"SetAutoSaml to '{autoSaml}'");

        return await incomingContractLogic.ContractResponseAsync(new SetAutoSamlContractLogic(
            new SetAutoSamlContract
            {
                AutoSaml = autoSaml
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Desktop-only, like the other settings that affect local credential handling.
    /// </summary>
    public async Task<object> setPinCachingAsync(bool pinCaching)
    {
        Log.Debug($"SetPinCaching to '{pinCaching}'");
        NotAllowedOnWeb();

        return await incomingContractLogic.ContractResponseAsync(new SetPinCachingContractLogic(
            new SetPinCachingContract
            {
                PinCaching = pinCaching
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// The ignored optional parameter lets the caller send either no argument or one placeholder
    /// argument; the same shape recurs on the other "string? _ = null" methods below.
    /// </summary>
    public async Task<object> verifyUserApprovalAsync(string? _ = null)
    {
        Log.Debug("VerifyUserApproval");

        return await incomingContractLogic.ContractResponseAsync(new VerifyUserApprovalContractLogic(
            new VerifyUserApprovalContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends only the URL through SetMimeUrlContractLogic. AutoLogin is left at its contract
    /// default, which distinguishes it from setMimeUrlAsync.
    /// </summary>
    public async Task<object> setProvidedUrlAsync(string url)
    {
        Log.Debug($"SetProvidedUrl with '{url}'");
        NotAllowedOnWeb();

        return await incomingContractLogic.ContractResponseAsync(
            new SetMimeUrlContractLogic(
                new UrlContract
                {
                    Url = url
                })).ConfigureAwait(false);
    }

    /// <summary>
    /// The URL is handed to ValidateUrlContractLogic; this method only builds the contract and
    /// returns that logic's response.
    /// </summary>
    public async Task<object> validateUrlAsync(string url)
    {
        Log.Debug($"ValidateUrl with '{url}'");
        NotAllowedOnWeb();

        return await incomingContractLogic.ContractResponseAsync(
            new ValidateUrlContractLogic(
                new UrlContract
                {
                    Url = url
                })).ConfigureAwait(false);
    }

    /// <summary>
    /// Same logic class as setProvidedUrlAsync, but with the caller's auto-login choice included.
    /// </summary>
    public async Task<object> setMimeUrlAsync(string url, bool autoLogin)
    {
        Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
        NotAllowedOnWeb();

        return await incomingContractLogic.ContractResponseAsync(
            new SetMimeUrlContractLogic(
                new UrlContract
                {
                    Url = url,
                    AutoLogin = autoLogin
                })).ConfigureAwait(false);
    }

    /// <summary>
    /// Not gated, so web clients can change the locale.
    /// </summary>
    public async Task<object> setLocaleAsync(string locale)
    {
        Log.Debug($"setLocale to '{locale}'");

        return await incomingContractLogic.ContractResponseAsync(new SetLocaleContractLogic(
            new SetLocaleContract
            {
                Locale = locale
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the username is logged; the password goes into the contract but never into the log. The
    /// crypto key from the app settings is passed to the logic alongside the credentials.
    /// </summary>
    public async Task<object> loginCredentialsAsync(string username, string password, bool rememberMe = false,
        bool useStoredCredentials = false)
    {
        Log.Debug($"LoginCredentials with username '{username}'");

        return await incomingContractLogic.ContractResponseAsync(new LoginCredentialsContractLogic(
                new LoginCredentialsContract
                {
                    Username = username,
                    Password = password,
                    RememberMe = rememberMe,
                    UseStoredCredentials = useStoredCredentials
                }, StatusProvider.AppSettings.CryptoKey))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Starts a SAML login tagged with this service's liveAppInstance.
    /// </summary>
    public async Task<object> loginSamlAsync(string? _ = null)
    {
        Log.Debug("LoginSaml");

        return await incomingContractLogic.ContractResponseAsync(new LoginSamlContractLogic(
            new LoginSamlContract
            {
                LiveAppInstance = liveAppInstance
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same SAML logic as loginSamlAsync. SwitchUser = true is the only difference, so the
    /// logic can tell a user switch from a first login.
    /// </summary>
    public async Task<object> switchUserExternalAsync(string? _ = null)
    {
        Log.Debug("SwitchUserExternal");
        
        return await incomingContractLogic.ContractResponseAsync(new LoginSamlContractLogic(
            new LoginSamlContract
            {
                SwitchUser = true,
                LiveAppInstance = liveAppInstance
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// The certificate thumbprint is not included in the log message.
    /// </summary>
    public async Task<object> loginCertificateAsync(string thumbprint)
    {
        Log.Debug("LoginCertificate");

        return await incomingContractLogic.ContractResponseAsync(new LoginCertificateContractLogic(
            new LoginCertificateContract
            {
                Thumbprint = thumbprint
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// The PIN is sent but not logged.
    /// </summary>
    public async Task<object> loginCertificatePinAsync(string pin)
    {
        Log.Debug("LoginCertificatePin");

        return await incomingContractLogic.ContractResponseAsync(new LoginCertificatePinContractLogic(
            new LoginCertificateContract
            {
                Pin = pin
            })).ConfigureAwait(false);
    }
    
    /// <summary>
    /// Shares LoginCertificatePinContractLogic with loginCertificatePinAsync. CancelPin = true and
    /// no Pin tell the logic to abandon the PIN prompt.
    /// </summary>
    public async Task<object> loginCertificatePinCancelAsync(string? _ = null)
    {
        Log.Debug("LoginCertificatePinCancel");

        return await incomingContractLogic.ContractResponseAsync(new LoginCertificatePinContractLogic(
            new LoginCertificateContract
            {
                CancelPin = true
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses a separate logic class, LoginCertificateRefreshLogic, with Refresh = true as the only
    /// field set.
    /// </summary>
    public async Task<object> loginCertificateRefreshAsync(string? _ = null)
    {
        Log.Debug("loginCertificateRefresh");

        return await incomingContractLogic.ContractResponseAsync(new LoginCertificateRefreshLogic(
            new LoginCertificateContract
            {
                Refresh = true
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// The MFA code travels in the Pin field and is not logged.
    /// </summary>
    public async Task<object> loginMfaCodeAsync(string pin)
    {
        Log.Debug("LoginMfaCode");

        return await incomingContractLogic.ContractResponseAsync(new LoginMfaCodeContractLogic(
            new LoginMfaCodeContract
            {
                Pin = pin
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// No data is needed to start a FIDO2 check, so an EmptyContract is passed.
    /// </summary>
    public async Task<object> loginMfaFido2Async(string? _ = null)
    {
        Log.Debug("LoginMfaFido2");

        return await incomingContractLogic.ContractResponseAsync(new LoginMfaFido2ContractLogic(
            new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Reuses LoginMfaCodeContract to carry the FIDO2 PIN, which is not logged.
    /// </summary>
    public async Task<object> loginMfaFido2PinAsync(string pin)
    {
        Log.Debug("LoginMFaFido2Pin");

        return await incomingContractLogic.ContractResponseAsync(new LoginMfaFido2PinContractLogic(
            new LoginMfaCodeContract
            {
                Pin = pin
            })).ConfigureAwait(false);
    }

    public async Task<object> loginMfaPushAsync(string? _ = null)
    {
        Log.Debug("LoginMfaPush");

        return await incomingContractLogic.ContractResponseAsync(new LoginMfaPushContractLogic(
            new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Also triggered by readyAsync for web clients, so calling it again after that step resends
    /// the same request.
    /// </summary>
    public async Task<object> removeLoginErrorAsync(string? _ = null)
    {
        Log.Debug("removeLoginError");

        return await incomingContractLogic.ContractResponseAsync(new RemoveLoginErrorContractLogic(
            new RespondGenericContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Not gated, so web clients can leave profile selection.
    /// </summary>
    public async Task<object> abortProfileSelectionAsync(string? _ = null)
    {
        Log.Debug("AbortProfileSelection");

        return await incomingContractLogic.ContractResponseAsync(new AbortProfileSelectionContractLogic(
            new EmptyContract())).ConfigureAwait(false);
    }

    public async Task<object> cancelAutoLoginAsync(string? _ = null)
    {
        Log.Debug("CancelAutoLogin");

        return await incomingContractLogic.ContractResponseAsync(new CancelAutoLoginContractLogic(
            new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes no data, like cancelAutoLoginAsync above; the two are handled by different logic
    /// classes.
    /// </summary>
    public async Task<object> cancelLoginAsync(string? _ = null)
    {
        Log.Debug("CancelLogin");

        return await incomingContractLogic.ContractResponseAsync(new CancelLoginContractLogic(
            new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous and not gated. It calls incomingContractLogic.Logout directly rather than going
    /// through a contract, so no response object is returned.
    /// </summary>
    public void logout(string? a = null)
    {
        Log.Debug("Logout");
        incomingContractLogic.Logout();
    }

    /// <summary>
    /// Desktop-only. It awaits SuspendAsync and returns no value.
    /// </summary>
    public async Task suspendAsync(string? _ = null)
    {
        Log.Debug("Suspend");
        NotAllowedOnWeb();

        await incomingContractLogic.SuspendAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Desktop-only counterpart of suspendAsync; Resume is called synchronously.
    /// </summary>
    public void resume(string? a = null)
    {
        Log.Debug("Resume");
        NotAllowedOnWeb();

        incomingContractLogic.Resume();
    }

    /// <summary>
    /// Logged at Info level, unlike the Debug entries elsewhere. It is rejected for web clients
    /// before Shutdown runs.
    /// </summary>
    public void quit(string? a = null)
    {
        Log.Info("Quit request received from UI.");
        NotAllowedOnWeb();

        incomingContractLogic.Shutdown();
    }

    /// <summary>
    /// Answers a message-of-the-day prompt by its id.
    /// </summary>
    public async Task<object> respondMotdAsync(string id)
    {
        Log.Debug($"respondMotd with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondMotdContractLogic(
            new MessageOfTheDayContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// The id is placed in a RespondGenericContract.
    /// </summary>
    public async Task<object> respondUnsupportedShortcutAsync(string id)
    {
        Log.Debug($"respondUnsupportedShortcut with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(
            new RespondUnsupportedShortcutContractLogic(new RespondGenericContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Activate and deactivate both send a UserActionContract with only the id; the logic class
    /// chosen decides the direction.
    /// </summary>
    public async Task<object> activateUserActionAsync(string id)
    {
        Log.Debug($"activateUserAction with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new ActivateActionContractLogic(
            new UserActionContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    public async Task<object> deactivateUserActionAsync(string id)
    {
        Log.Debug($"deactivateUserAction with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new DeactivateActionContractLogic(
            new UserActionContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Generic reply to a message, carried by id alone.
    /// </summary>
    public async Task<object> respondMessageAsync(string id)
    {
        Log.Debug($"RespondMessage with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondMessageContractLogic(
            new RespondGenericContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Both the id and the reason text appear in the log.
    /// </summary>
    public async Task<object> respondReasonAsync(string id, string reason)
    {
        Log.Debug($"RespondReason with id:{id} and reason: {reason}");

        return await incomingContractLogic.ContractResponseAsync(new RespondReasonContractLogic(
            new RespondReasonContract
            {
                Id = id,
                Reason = reason
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the id is logged; the new password goes into the contract but not the log.
    /// </summary>
    public async Task<object> respondRenewCredentialsAsync(string id, string password)
    {
        Log.Debug($"RespondRenewCredentials with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(
            new RespondRenewCredentialsContractLogic(new RespondCredentialsContract
            {
                Id = id,
                Password = password
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Acknowledges a certificate renewal prompt by id; the PIN step is handled by
    /// respondRenewCertificatePinAsync.
    /// </summary>
    public async Task<object> respondRenewCertificateAsync(string id)
    {
        Log.Debug($"RespondRenewCertificate with id: {id}");
        return await incomingContractLogic.ContractResponseAsync(new RespondRenewCertificateContractLogic(
            new RespondGenericContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// The PIN is sent but left out of the log.
    /// </summary>
    public async Task<object> respondRenewCertificatePinAsync(string id, string pin)
    {
        Log.Debug($"RespondRenewCertificatePin with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondRenewCertificatePinContractLogic(
            new RespondCertificatePinContract
            {
                Id = id,
                Pin = pin
            })).ConfigureAwait(false);
    }

    public async Task<object> respondRenewExternalAsync(string id)
    {
        Log.Debug($"RespondRenewExternal with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondRenewExternalContractLogic(
            new RespondGenericContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// The code travels in RespondMfaContract.Pin and is not logged.
    /// </summary>
    public async Task<object> respondMfaCodeAsync(string id, string pin)
    {
        Log.Debug($"RespondMfaCode with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondMfaContractLogic(
            new RespondMfaContract
            {
                Id = id,
                Pin = pin
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// A FIDO2 reply needs only the prompt id.
    /// </summary>
    public async Task<object> respondMfaFido2Async(string id)
    {
        Log.Debug($"RespondMfaFido2 with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondMfaFido2ContractLogic(
            new RespondGenericContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses RespondMfaContract, the same shape as respondMfaCodeAsync, but a FIDO2-specific logic
    /// class.
    /// </summary>
    public async Task<object> respondMfaFido2PinAsync(string id, string pin)
    {
        Log.Debug($"RespondMfaFido2Pin with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondMfaFido2PinContractLogic(
            new RespondMfaContract
            {
                Id = id,
                Pin = pin
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses UserActionContract, not RespondGenericContract, to carry the id.
    /// </summary>
    public async Task<object> respondMfaPushAsync(string id)
    {
        Log.Debug($"RespondMfaPush with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondMfaPushContractLogic(
            new UserActionContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Same contract shape as respondRenewCredentialsAsync, handled by a different logic class.
    /// </summary>
    public async Task<object> respondEnterPasswordAsync(string id, string password)
    {
        Log.Debug($"respondEnterPassword with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondEnterPasswordContractLogic(
            new RespondCredentialsContract
            {
                Id = id,
                Password = password
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// One-argument overload: a call with only an id arrives here and goes to
    /// RespondEnterPasswordCertificateContractLogic.
    /// </summary>
    public async Task<object> respondEnterPasswordCertificateAsync(string id)
    {
        Log.Debug($"respondEnterPasswordCertificate with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondEnterPasswordCertificateContractLogic(
            new RespondGenericContract()
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Two-argument overload of the method above: id plus pin selects the PIN logic class. Both
    /// overloads log the same message, so the log does not show which one ran.
    /// </summary>
    public async Task<object> respondEnterPasswordCertificateAsync(string id, string pin)
    {
        Log.Debug($"respondEnterPasswordCertificate with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondEnterPasswordCertificatePinContractLogic(
            new RespondCertificatePinContract
            {
                Id = id,
                Pin = pin
            })).ConfigureAwait(false);
    }

    public async Task<object> respondEnterPasswordExternalAsync(string id)
    {
        Log.Debug($"respondEnterPasswordExternal with id:{id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondEnterPasswordExternalContractLogic(
            new RespondGenericContract()
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Accept and cancel for the fallback profile prompt both send a bare id; the logic class
    /// carries the decision.
    /// </summary>
    public async Task<object> respondReconnectFallbackProfileAsync(string id)
    {
        Log.Debug($"respondReconnectFallbackProfile with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondReconnectFallbackProfile(
            new RespondGenericContract()
            {
                Id = id
            })).ConfigureAwait(false);
    }

    public async Task<object> respondCancelReconnectFallbackProfileAsync(string id)
    {
        Log.Debug($"respondCancelReconnectFallbackProfile with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new RespondCancelReconnectFallbackProfile(
            new RespondGenericContract()
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes no data and replies to a client update prompt with an EmptyContract.
    /// </summary>
    public async Task<object> respondClientUpdateAsync(string? _ = null)
    {
        Log.Debug("respondClientUpdate");

        return await incomingContractLogic.ContractResponseAsync(new RespondClientUpdateContractLogic(
            new EmptyContract())).ConfigureAwait(false);
    }

    /// <summary>
    /// The id is sent in the contract but not written to the log.
    /// </summary>
    public async Task<object> respondProfileConfigurationUpdateAsync(string id)
    {
        Log.Debug("respondProfileConfigurationUpdate");

        return await incomingContractLogic.ContractResponseAsync(new RespondProfileConfigurationUpdateContractLogic(
            new RespondGenericContract()
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// The log text says respondUserActionBack, while the method is triggerUserActionBackAsync.
    /// </summary>
    public async Task<object> triggerUserActionBackAsync(string id)
    {
        Log.Debug("respondUserActionBack");

        return await incomingContractLogic
            .ContractResponseAsync(new RespondUserActionBackLogic(new RespondGenericContract()
            {
                Id = id
            }))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The id is wrapped in AppTriggeredContract.
    /// </summary>
    public async Task<object> appTriggeredAsync(string id)
    {
        Log.Debug($"appTriggered with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new AppTriggeredContractLogic(
            new AppTriggeredContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// The id is optional, so a call without one sends a contract whose Id is null, and the log
    /// shows an empty value.
    /// </summary>
    public async Task<object> appCancelledAsync(string? id = null)
    {
        Log.Debug($"respondAppCancelled with id: {id}");

        return await incomingContractLogic.ContractResponseAsync(new AppCancelledContractLogic(
            new AppCancelledContract
            {
                Id = id
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Not gated and not routed through contract logic; it returns the string produced by
    /// StatusProvider.SaveLogsAsync directly.
    /// </summary>
    public async Task<string> saveLogs(string? _ = null)
    {
        Log.Debug("saveLogs");

        return await StatusProvider.SaveLogsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Requests entitlements with an EmptyContract; the result is whatever
    /// GetEntitlementsContractLogic returns.
    /// </summary>
    public async Task<object> getEntitlementsAsync(string? _ = null)
    {
        Log.Debug("getEntitlements");

        return await incomingContractLogic.ContractResponseAsync(
            new GetEntitlementsContractLogic(new EmptyContract()))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards the caller's environment details. Locale, OS and device id are logged; the browser
    /// details and host are only placed in the contract.
    /// </summary>
    public async Task<object> systemInformationAsync(string locale, string os, string deviceId,
        BrowserInformation browser, string host)
    {
        Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");

        return await incomingContractLogic.ContractResponseAsync(
                new SetSystemInformationContractLogic(new SetSystemInformationContract
                {
                    Locale = locale,
                    Os = os,
                    DeviceId = deviceId,
                    Browser = browser,
                    Host = host
                }))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Records on the status provider that the portal introduction banner was shown; no contract is
    /// involved.
    /// </summary>
    public void portalBannerShown()
    {
        Log.Debug("Portal introduction banner has been shown");
        StatusProvider.PortalIntroductionShown();
    }

    /// <summary>
    /// Always passes true, so this call can only set the flag, never clear it.
    /// </summary>
    public void setNoIntroMessage()
    {
        Log.Debug("setNoIntroMessage received");
        StatusProvider.SetNoIntroMessage(true);
    }

    /// <summary>
    /// Not gated, so a web client can also trigger a profile reload.
    /// </summary>
    public void reloadWebProfiles()
    {
        Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        StatusProvider.ReloadWebProfiles();
    }

    /// <summary>
    /// Guard for desktop-only methods. For non-web clients it returns at once; for web clients it
    /// logs a warning and throws. StreamJsonRpc turns the LocalRpcException into an error reply
    /// with code -10, so the caller gets "Not allowed" and the method body after the guard never
    /// runs.
    /// </summary>
    private void NotAllowedOnWeb()
    {
        if (!isWeb)
        {
            return;
        }

        Log.Warn("Web Client attempted an API that is not allowed.");
        throw new StreamJsonRpc.LocalRpcException("Not allowed") { ErrorCode = -10 };
    }
}
