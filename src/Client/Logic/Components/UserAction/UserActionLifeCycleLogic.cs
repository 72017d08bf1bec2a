/*
 * Builds user actions, registers them with the action center and wires each action's answer and
 * cancel handlers to controller calls through the remedy handler. Remedies are only queued when
 * they arrive and are shown when ProcessAsync drains the queue, each skipped if an action with its
 * id is pending. An answer the controller accepts removes the action and the rest of its group. A
 * refused answer sets ErrorMessage and requests the action again for a retry. At most one browser
 * sign-in handler is held, and it is cleaned up before a new one starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns what a logged-in session must ask the user (consumables, token renewals, second factors
/// and the gateways' remedy actions) into user actions in the action center, and sends the answers
/// to the controller. Remedies arrive on a control channel's thread and are shown on the next
/// tick, so the gateway's call is not held up by controller requests.
/// </summary>
public class UserActionLifeCycleLogic : IRemedyConsumer, IAsyncDisposable
{
    /// <summary>
    /// A fixed id for the renewal OTP action; remedy actions take their ids from the gateway
    /// instead.
    /// </summary>
    private const string RenewalMfaId = "renewal-mfa";
    private const string TokenRenewalMessage = "Your session is about to expire. Please sign in again to stay connected.";

    private readonly LoginData _loginData;
    private readonly IActionCenter _actionCenter;
    private readonly IRemedyActionHandler _remedyActionHandler;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    /// <summary>
    /// A thread-safe queue between the control channel that enqueues and the tick that dequeues in
    /// ProcessAsync.
    /// </summary>
    private readonly ConcurrentQueue<IRemedyControlChannelAction> _remedies = new();

    /// <summary>
    /// The signed-in user, kept for a renewal: a refused sign-in drops the credentials.
    /// </summary>
    private readonly string _username;

    /// <summary>
    /// The browser sign-in of a token renewal or of an external password remedy; one at a time.
    /// </summary>
    private ProviderHandler _providerHandler;

    public UserActionLifeCycleLogic(LoginData loginData, IActionCenter actionCenter,
        IRemedyActionHandler remedyActionHandler, ProviderHandlerFactory providerHandlerFactory)
    {
        _loginData = loginData;
        _actionCenter = actionCenter;
        _remedyActionHandler = remedyActionHandler;
        _providerHandlerFactory = providerHandlerFactory;
        // Read once at construction. It is null unless the provider is a CredentialProvider with
        // credentials.
        _username = (loginData.IdentityProvider as CredentialProvider)?.Credentials?.Username;
    }

    private IdentityProvider IdentityProvider => _loginData.IdentityProvider;

    /// <summary>
    /// The session's app shortcuts, which the apps the gateways report are written to.
    /// </summary>
    public AppShortcutStore AppShortcutStore => _actionCenter.AppShortcutStore;

    /// <summary>
    /// Also used for the SAML sign-ins below, each of which is kept in _providerHandler.
    /// </summary>
    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider)
    {
        return _providerHandlerFactory.CreateProviderHandler(identityProvider);
    }

    /// <summary>
    /// Shows every consumable of the list, then empties it so none is shown twice.
    /// </summary>
    public async Task ConsumeAsync(List<IConsumable> consumables)
    {
        // Iterates a copy, so the caller's list can be cleared afterwards. If showing one
        // consumable throws, the list is left uncleared.
        foreach (var consumable in consumables.ToList())
        {
            await ConsumeAsync(consumable).ConfigureAwait(false);
        }

        consumables.Clear();
    }

    public async Task ConsumeAsync(IConsumable consumable)
    {
        var action = consumable.CreateUserAction();
        Log.Info($"Showing '{action.Type}' to the user.");
        action.OnUserInputAsync += async () =>
        {
            // The message-of-the-day action also confirms its collective and message before it is
            // removed.
            if (action is MessageOfTheDayAction messageOfTheDay)
            {
                _actionCenter.ConfirmMessageOfTheDay(messageOfTheDay.Collective, messageOfTheDay.Message);
            }
            await _actionCenter.RemoveRequestAsync(action, true).ConfigureAwait(false);
        };
        // Declining ends the action as well, without what the answer would have done.
        action.OnCancelAsync += () => _actionCenter.RemoveRequestAsync(action, true);
        await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the user to sign in again in the way the session's identity provider needs. The action
    /// stays until TokenRenewalResultAsync reports how the renewal ended.
    /// </summary>
    public async Task ConsumeAsync(TokenRenewalConsumable renewal)
    {
        var action = new TokenRenewalAction(GetTokenRenewalType(), TokenRenewalMessage);
        action.OnUserInputAsync += () => RenewTokenAsync(action, renewal);
        action.OnCancelAsync += () =>
        {
            // Cancelling ends any browser sign-in in progress, and BackAsync keeps the renewal
            // action pending.
            CleanProviderHandler();
            return BackAsync(action);
        };
        Log.Info($"Token renewal '{action.Type}' requested from the user.");
        await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks for the on-boarding OTP the controller wants before it renews the claims token.
    /// </summary>
    public async Task ConsumeAsync(RenewalMfaConsumable renewalMfa)
    {
        // No group id, so answering this action removes no other action.
        var action = new MfaAction(RenewalMfaId, renewalMfa.OtpMessage, IdentityProvider?.Name, null);
        try
        {
            // If the seed cannot be made, the renewal is reported as failed and no action is
            // shown.
            action.Seed = _remedyActionHandler.InitializeOnBoardingOtpSeed(IdentityProvider);
        }
        catch (ErrorMessageException e)
        {
            Log.Warn($"On-boarding OTP seed for the token renewal failed: {e.Message}");
            renewalMfa.OnFailed();
            return;
        }

        // Shared by both handlers. Cancel sets it and the validation reads it through the
        // callback, so a cancel during a pending controller call is seen by that call.
        var canceled = false;
        action.OnCancelAsync += async () =>
        {
            canceled = true;
            await _actionCenter.RemoveRequestAsync(action, true).ConfigureAwait(false);
            // Cancelling a renewal OTP reports the renewal as expired, while a cancelled remedy
            // OTP only backs out.
            renewalMfa.OnExpired();
        };
        action.OnUserInputAsync += () =>
        {
            // Reset on each answer, so an earlier cancel does not stop the new validation.
            canceled = false;
            return ValidateRenewalMfaAsync(action, renewalMfa, () => canceled);
        };
        await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// Remedies are queued here and shown by ProcessAsync.
    /// </summary>
    public Task ConsumeAsync(IRemedyControlChannelAction action, ConsumableProperties properties)
    {
        // Only enqueues, so the control channel's thread returns at once; properties are not used.
        _remedies.Enqueue(action);
        return Task.CompletedTask;
    }

    public async Task ProcessAsync()
    {
        // Drains everything queued so far, one remedy at a time. A remedy queued during the loop
        // is shown in the same pass.
        while (_remedies.TryDequeue(out var remedy))
        {
            try
            {
                await ShowRemedyAsync(remedy).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The failure is logged and the next remedy is still shown.
                Log.Error($"Failed to show remedy action {remedy}: {e.Message}");
            }
        }
    }

    public Task RemoveRequestsAsync(Type type) => _actionCenter.RemoveRequestsAsync(type);

    /// <summary>
    /// Null means the renewal is over (a new claims token, or the controller moved on to a second
    /// factor) and the renewal action goes away; an error is shown on the pending renewal action so
    /// the user can try again.
    /// </summary>
    public async Task TokenRenewalResultAsync(ErrorMessage errorMessage)
    {
        // Only the first pending renewal action is updated or removed.
        var action = _actionCenter.GetPendingConsumerActions().OfType<TokenRenewalAction>().FirstOrDefault();
        if (errorMessage == null)
        {
            // Success also ends any browser sign-in still held.
            CleanProviderHandler();
            if (action != null)
            {
                await _actionCenter.RemoveRequestAsync(action, true).ConfigureAwait(false);
            }
            return;
        }

        // With no pending renewal action, the error goes nowhere.
        if (action != null)
        {
            action.ErrorMessage = errorMessage;
            // The same action is requested again, so it is shown with the error and can be
            // answered once more.
            await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    public ValueTask DisposeAsync()
    {
        // Remedies not yet shown are discarded.
        _remedies.Clear();
        CleanProviderHandler();
        return ValueTask.CompletedTask;
    }

    private async Task ShowRemedyAsync(IRemedyControlChannelAction remedy)
    {
        switch (remedy)
        {
            case RemedyDisplayMessage displayMessage:
                await ShowDisplayMessageAsync(displayMessage).ConfigureAwait(false);
                break;
            case RemedyOtp otp:
                await ShowOtpAsync(otp).ConfigureAwait(false);
                break;
            case RemedyReason reason:
                await ShowReasonAsync(reason).ConfigureAwait(false);
                break;
            case RemedyEnterPassword enterPassword:
                await ShowEnterPasswordAsync(enterPassword).ConfigureAwait(false);
                break;
            default:
                Log.Warn($"Remedy action {remedy} is not supported.");
                break;
        }
    }

    /// <summary>
    /// A gateway repeats its remedies on each login attempt; one already pending is not shown again.
    /// </summary>
    private bool IsPending(string id)
    {
        if (_actionCenter.GetUserActionFromId(id) == null)
        {
            return false;
        }

        Log.Debug($"Remedy action '{id}' is already pending.");
        return true;
    }

    /// <summary>
    /// An empty identifier gets a fresh GUID, so such a remedy never matches a pending one and each
    /// repeat is shown again.
    /// </summary>
    private static string ActionId(string actionIdentifier) =>
        string.IsNullOrEmpty(actionIdentifier) ? Guid.NewGuid().ToString() : actionIdentifier;

    private async Task ShowDisplayMessageAsync(RemedyDisplayMessage remedy)
    {
        var id = ActionId(remedy.ActionIdentifier);
        if (IsPending(id))
        {
            return;
        }

        // Answering completes the action and its group; cancel only backs out and leaves it
        // pending.
        var action = new DisplayMessageAction(id, remedy.Message, remedy.GroupId);
        action.OnUserInputAsync += () => CompleteAsync(action);
        action.OnCancelAsync += () => BackAsync(action);
        await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    private async Task ShowReasonAsync(RemedyReason remedy)
    {
        var id = ActionId(remedy.ActionIdentifier);
        if (IsPending(id))
        {
            return;
        }

        // The controller takes the reason through its enter-password call, with no provider.
        var action = new ReasonAction(id, remedy.Message, remedy.RemedyProperties, remedy.GroupId);
        action.OnUserInputAsync += () => AnswerEnterPasswordAsync(action,
            new EnterPasswordInfo { RemedyProperties = remedy.RemedyProperties, Password = action.Reason });
        action.OnCancelAsync += () => BackAsync(action);
        await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    private async Task ShowOtpAsync(RemedyOtp remedy)
    {
        var id = ActionId(remedy.ActionIdentifier);
        if (IsPending(id))
        {
            return;
        }

        var action = new MfaAction(id, remedy.Message, remedy.RemedyProperties?.Name, remedy.GroupId);
        // A failed seed still shows the action, with a controller connection error for the user to
        // see.
        if (!_remedyActionHandler.InitializeOtpSeed(IdentityProvider, remedy.RemedyProperties.ProviderId, out var seed))
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
        }
        action.Seed = seed;

        var canceled = false;
        action.OnCancelAsync += () =>
        {
            canceled = true;
            return BackAsync(action);
        };
        action.OnUserInputAsync += () =>
        {
            canceled = false;
            return ValidateOtpAsync(action, remedy.RemedyProperties, () => canceled);
        };
        await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    private async Task ShowEnterPasswordAsync(RemedyEnterPassword remedy)
    {
        var id = ActionId(remedy.ActionIdentifier);
        if (IsPending(id))
        {
            return;
        }

        var properties = remedy.RemedyProperties;
        IUserAction action;
        // Cases are tried in order. The PIN case must stay ahead of the general certificate case,
        // which would otherwise also catch key-on-device certificates without a PIN.
        switch (IdentityProvider)
        {
            // SAML answers through a browser sign-in started on input, not through a typed value.
            case SamlProvider samlProvider:
                var externalAction = new EnterPasswordExternalAction(id, remedy.Message, properties, samlProvider.Name, remedy.GroupId);
                externalAction.OnUserInputAsync += () => StartExternalPasswordAsync(externalAction, samlProvider);
                action = externalAction;
                break;
            // Matches a key-on-device certificate with no PIN set, and binds that
            // SecureCertificate as certificate for the lambda.
            case CertificateProvider { SecureCertificate: { KeyOnDevice: true, Pin: null } certificate }:
                // The PIN opens the key for this answer only.
                var pinAction = new EnterPasswordCertificatePinAction(id, remedy.Message, properties, pin =>
                {
                    certificate.Pin = pin;
                    try
                    {
                        return SignedData.Create(certificate);
                    }
                    finally
                    {
                        // The finally block removes the PIN even when signing throws.
                        certificate.RemoveCertificatePin();
                    }
                }, remedy.GroupId);
                // The signed data is built only when the user answers, from the PIN typed into the
                // action.
                pinAction.OnUserInputAsync += () => AnswerEnterPasswordAsync(pinAction,
                    new EnterPasswordInfo { RemedyProperties = properties, SignedData = pinAction.CreateSignedDataFunction(pinAction.Pin) });
                action = pinAction;
                break;
            case CertificateProvider certificateProvider:
                var certificateAction = new EnterPasswordCertificateAction(id, remedy.Message, properties,
                    () => SignedData.Create(certificateProvider.SecureCertificate), remedy.GroupId);
                // The signed data comes from the provider's certificate without asking the user
                // for anything.
                certificateAction.OnUserInputAsync += () => AnswerEnterPasswordAsync(certificateAction,
                    new EnterPasswordInfo { RemedyProperties = properties, SignedData = certificateAction.CreateSignedDataFunction() });
                action = certificateAction;
                break;
            default:
                var credentialsAction = new EnterPasswordCredentialsAction(id, remedy.Message, properties, remedy.GroupId);
                credentialsAction.OnUserInputAsync += () => AnswerEnterPasswordAsync(credentialsAction,
                    new EnterPasswordInfo { RemedyProperties = properties, Password = credentialsAction.Password });
                action = credentialsAction;
                break;
        }

        // Every variant shares this cancel handler, which also ends a browser sign-in that the
        // SAML variant may have started.
        action.OnCancelAsync += () =>
        {
            CleanProviderHandler();
            return BackAsync(action);
        };
        await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// Signs in with the identity provider in the browser; its token then answers the remedy.
    /// </summary>
    private async Task StartExternalPasswordAsync(EnterPasswordExternalAction action, SamlProvider samlProvider)
    {
        // Any earlier sign-in is cleaned up first, since only one handler is held.
        CleanProviderHandler();
        _providerHandler = CreateProviderHandler(samlProvider);
        try
        {
            await _providerHandler.RenewTokenAsync(async () =>
            {
                // The token is read before DiscardToken is called, and then sent as the remedy's
                // answer.
                var samlToken = samlProvider.Token;
                samlProvider.DiscardToken(false);
                CleanProviderHandler();
                await AnswerEnterPasswordAsync(action,
                    new EnterPasswordInfo { RemedyProperties = action.RemedyProperties, SamlToken = samlToken }).ConfigureAwait(false);
            }, null, false, false).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            // A failed sign-in is shown on the action, so the user can start it again.
            CleanProviderHandler();
            action.ErrorMessage = e.ErrorMessage;
            await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    private async Task AnswerEnterPasswordAsync(IUserAction action, EnterPasswordInfo info)
    {
        ErrorMessage errorMessage;
        try
        {
            // A false result and a thrown ErrorMessageException both end with the error on the
            // action and the action requested again. Only success completes it.
            if (_remedyActionHandler.ValidateEnterPassword(info, out errorMessage))
            {
                await CompleteAsync(action).ConfigureAwait(false);
                return;
            }
        }
        catch (ErrorMessageException e)
        {
            errorMessage = e.ErrorMessage;
        }

        action.ErrorMessage = errorMessage;
        await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    private async Task ValidateOtpAsync(MfaAction action, RemedyProperties properties, Func<bool> isCanceled)
    {
        // The seed-specific fields depend on the seed's type: RADIUS state, a timeout (0 when the
        // seed has none), and SendPassword for push (false otherwise).
        var info = new OtpRequestInformation
        {
            RemedyProperties = properties,
            Otp = OtpOf(action),
            State = (action.Seed as RadiusChallenge)?.State,
            Timeout = (action.Seed as OtpSeedWithTimeout)?.Timeout ?? 0,
            SendPassword = (action.Seed as PushOtp)?.SendPassword ?? false,
            Push = action.Push,
            FIDO2 = action.Fido2
        };

        try
        {
            await _remedyActionHandler.ValidateOtpAsync(IdentityProvider, info, isCanceled).ConfigureAwait(false);
            await CompleteAsync(action).ConfigureAwait(false);
        }
        catch (RadiusReinitializeException e)
        {
            // The RADIUS challenge is used up; a new one is asked for and shown.
            _remedyActionHandler.InitializeOtpSeed(IdentityProvider, properties.ProviderId, out var seed);
            // The action gets the new seed, and the exception's extra message is shown when
            // present, else its message.
            action.Seed = seed;
            action.ErrorMessage = new ErrorMessage(e.ExtraMessage ?? e.Message);
            await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    private async Task ValidateRenewalMfaAsync(MfaAction action, RenewalMfaConsumable renewalMfa, Func<bool> isCanceled)
    {
        try
        {
            // The seed, the code and the cancel callback go to the controller. A non-null response
            // carries the new claims token.
            var response = await _remedyActionHandler.ValidateOnBoardingOtpAsync(IdentityProvider, action.Seed, OtpOf(action), isCanceled)
                .ConfigureAwait(false);
            // The action is removed before the result is passed on, whether or not the user
            // canceled.
            await _actionCenter.RemoveRequestAsync(action, true).ConfigureAwait(false);
            // Null when the user canceled while the controller answered.
            if (response != null)
            {
                await renewalMfa.OnNewClaimsTokenAsync(response).ConfigureAwait(false);
            }
        }
        catch (OnBoardingLoginException)
        {
            // A refused on-boarding login ends the renewal as expired.
            await _actionCenter.RemoveRequestAsync(action, true).ConfigureAwait(false);
            renewalMfa.OnExpired();
        }
        catch (RadiusReinitializeException e)
        {
            // A used-up RADIUS challenge gets a new on-boarding seed, and the action is shown
            // again.
            action.Seed = _remedyActionHandler.InitializeOnBoardingOtpSeed(IdentityProvider);
            action.ErrorMessage = new ErrorMessage(e.ExtraMessage ?? e.Message);
            await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
        }
        catch (IOException e)
        {
            // An unreachable controller removes the action and hands the renewal over to failover.
            Log.Warn($"Controller unreachable while validating the OTP: {e.Message}");
            await _actionCenter.RemoveRequestAsync(action, true).ConfigureAwait(false);
            await renewalMfa.OnFailoverAsync().ConfigureAwait(false);
        }
        catch (HttpException e)
        {
            // Any other HTTP error ends the renewal as failed.
            Log.Warn($"OTP validation rejected: {e.Message}");
            await _actionCenter.RemoveRequestAsync(action, true).ConfigureAwait(false);
            renewalMfa.OnFailed();
        }
    }

    private async Task RenewTokenAsync(TokenRenewalAction action, TokenRenewalConsumable renewal)
    {
        // A previous error is cleared before each attempt.
        action.ErrorMessage = null;
        switch (IdentityProvider)
        {
            case SamlProvider samlProvider:
                CleanProviderHandler();
                _providerHandler = CreateProviderHandler(samlProvider);
                try
                {
                    // For SAML, success is reported only from the browser callback, and the method
                    // returns before the OnRenewed call below.
                    await _providerHandler.RenewTokenAsync(() =>
                    {
                        renewal.OnRenewed();
                        return Task.CompletedTask;
                    }, null, false, false).ConfigureAwait(false);
                }
                catch (ErrorMessageException e)
                {
                    CleanProviderHandler();
                    // A sign-in error goes through TokenRenewalResultAsync, so the pending renewal
                    // action shows it.
                    await TokenRenewalResultAsync(e.ErrorMessage).ConfigureAwait(false);
                }
                return;
            // A certificate provider with no PIN in the action matches no case. Like any other
            // unmatched provider, it goes straight to OnRenewed with nothing changed.
            case CertificateProvider certificateProvider when action.Pin != null:
                certificateProvider.SecureCertificate.Pin = action.Pin;
                break;
            case CredentialProvider credentialProvider:
                // The password is kept encrypted in memory like one typed at sign-in.
                credentialProvider.Credentials = new Credentials(_username,
                    new SecureBytes(action.Password, RandomNumberGenerator.GetBytes(32)));
                break;
        }

        renewal.OnRenewed();
    }

    /// <summary>
    /// Uses the same case order as RenewTokenAsync. Any provider that is neither SAML nor
    /// certificate, including null, gets the credentials form.
    /// </summary>
    private string GetTokenRenewalType() => IdentityProvider switch
    {
        SamlProvider => TokenRenewalAction.External,
        CertificateProvider => TokenRenewalAction.Certificate,
        _ => TokenRenewalAction.Credentials
    };

    /// <summary>
    /// An answered action ends the other actions of its group too.
    /// </summary>
    private async Task CompleteAsync(IUserAction action)
    {
        // Only actions with the same non-null group id count, so an action without a group removes
        // just itself. The others are removed before the action itself.
        var alternatives = _actionCenter.GetPendingConsumerActions().OfType<IUserAction>()
            .Where(other => other != action && other.GroupId != null && other.GroupId == action.GroupId);
        foreach (var alternative in alternatives)
        {
            await _actionCenter.RemoveRequestAsync(alternative, false).ConfigureAwait(false);
        }

        await _actionCenter.RemoveRequestAsync(action, true).ConfigureAwait(false);
    }

    /// <summary>
    /// The user backed out of the action: it stays pending but no longer open.
    /// </summary>
    private Task BackAsync(IUserAction action)
    {
        action.Active = false;
        // The action is requested again only if the action center still holds this very instance
        // under its id, so a replaced or removed action is not brought back.
        return _actionCenter.GetUserActionFromId(action.Id) == action ? _actionCenter.RequestNewInputAsync(action) : Task.CompletedTask;
    }

    /// <summary>
    /// A push answer without a code is sent as "push".
    /// </summary>
    private static string OtpOf(MfaAction action) =>
        action.Push && string.IsNullOrEmpty(action.Otp) ? "push" : action.Otp;

    private void CleanProviderHandler()
    {
        // Handles a missing handler, so it is called before each new sign-in, on cancel, on
        // success and on disposal.
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }
}
