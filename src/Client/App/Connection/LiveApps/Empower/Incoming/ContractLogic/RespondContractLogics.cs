/*
 * Turns each respond request from a UI into an answer on one of the status provider's pending user
 * actions. Most classes only pick a contract type and an action type, inherit the lookup from
 * UserActionContractLogic, and override just the step that copies contract fields onto the action
 * before submitting it. A few handlers stand alone: backing out, the reconnect choice after a
 * failover, and launching or dropping an app shortcut. Each handler returns an OK response or
 * throws an error saying the action is not available.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// The calls that answer a pending user action, named by its id.

/// <summary>
/// Finds the pending user action with the contract's id, which must be of the expected kind, and
/// answers it; by default the answer is a submit with nothing to fill in.
/// </summary>
public abstract class UserActionContractLogic<TContract, TAction>(TContract contract) : ContractLogicBase<TContract>(contract)
    where TContract : RespondGenericContract
    where TAction : class, IUserAction
{
    public override async Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        // The type test also fails on null, so an unknown id and an action of another kind get the
        // same error; for example, an id that names an MfaAction sent to
        // RespondReasonContractLogic is refused.
        if (statusProvider.GetUserActionFromId(Contract.Id) is not TAction action)
        {
            throw new ErrorMessageException(DisplayMessages.ActionNotAvailable);
        }

        await AnswerAsync(action, statusProvider).ConfigureAwait(false);
        return ResponseContract.Ok;
    }

    /// <summary>
    /// An override replaces this whole step, so each override calls SubmitAsync itself when the
    /// answer should be submitted.
    /// </summary>
    protected virtual Task AnswerAsync(TAction action, StatusProvider statusProvider) => action.SubmitAsync();
}

/// <summary>
/// These plain submits differ only in which kind of action their id must name.
/// </summary>
public class RespondMessageContractLogic(RespondGenericContract contract)
    : UserActionContractLogic<RespondGenericContract, DisplayMessageAction>(contract);

public class RespondMotdContractLogic(MessageOfTheDayContract contract)
    : UserActionContractLogic<MessageOfTheDayContract, MessageOfTheDayAction>(contract);

public class RespondUnsupportedShortcutContractLogic(RespondGenericContract contract)
    : UserActionContractLogic<RespondGenericContract, UnsupportedShortcutAction>(contract);

public class RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract)
    : UserActionContractLogic<RespondGenericContract, EnterPasswordCertificateAction>(contract);

public class RespondEnterPasswordExternalContractLogic(RespondGenericContract contract)
    : UserActionContractLogic<RespondGenericContract, EnterPasswordExternalAction>(contract);

/// <summary>
/// This class and the next behave the same: both take the same contract type and submit a
/// TokenRenewalAction with nothing filled in.
/// </summary>
public class RespondRenewCertificateContractLogic(RespondGenericContract contract)
    : UserActionContractLogic<RespondGenericContract, TokenRenewalAction>(contract);

public class RespondRenewExternalContractLogic(RespondGenericContract contract)
    : UserActionContractLogic<RespondGenericContract, TokenRenewalAction>(contract);

/// <summary>
/// The user opened the action; the state shows it as active.
/// </summary>
public class ActivateActionContractLogic(UserActionContract contract) : UserActionContractLogic<UserActionContract, IUserAction>(contract)
{
    /// <summary>
    /// Any kind of action passes the lookup here because TAction is IUserAction; the action is only
    /// marked active, not submitted, and the UIs get the new state at once.
    /// </summary>
    protected override Task AnswerAsync(IUserAction action, StatusProvider statusProvider)
    {
        action.Active = true;
        statusProvider.SendCurrentState();
        return Task.CompletedTask;
    }
}

public class DeactivateActionContractLogic(UserActionContract contract) : UserActionContractLogic<UserActionContract, IUserAction>(contract)
{
    protected override Task AnswerAsync(IUserAction action, StatusProvider statusProvider)
    {
        // Clears the mark that ActivateActionContractLogic sets, again without submitting.
        action.Active = false;
        statusProvider.SendCurrentState();
        return Task.CompletedTask;
    }
}

public class RespondReasonContractLogic(RespondReasonContract contract) : UserActionContractLogic<RespondReasonContract, ReasonAction>(contract)
{
    protected override Task AnswerAsync(ReasonAction action, StatusProvider statusProvider)
    {
        action.Reason = Contract.Reason;
        return action.SubmitAsync();
    }
}

public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract)
    : UserActionContractLogic<RespondCredentialsContract, TokenRenewalAction>(contract)
{
    protected override Task AnswerAsync(TokenRenewalAction action, StatusProvider statusProvider)
    {
        // The renewal answers differ only in the field they fill before the same submit: the
        // password here and the PIN in the next class.
        action.Password = Contract.Password;
        return action.SubmitAsync();
    }
}

public class RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract)
    : UserActionContractLogic<RespondCertificatePinContract, TokenRenewalAction>(contract)
{
    protected override Task AnswerAsync(TokenRenewalAction action, StatusProvider statusProvider)
    {
        action.Pin = Contract.Pin;
        return action.SubmitAsync();
    }
}

public class RespondMfaContractLogic(RespondMfaContract contract) : UserActionContractLogic<RespondMfaContract, MfaAction>(contract)
{
    protected override Task AnswerAsync(MfaAction action, StatusProvider statusProvider)
    {
        // The contract's Pin field carries the one-time code for the action's Otp field.
        action.Otp = Contract.Pin;
        return action.SubmitAsync();
    }
}

public class RespondMfaFido2ContractLogic(RespondGenericContract contract) : UserActionContractLogic<RespondGenericContract, MfaAction>(contract)
{
    protected override Task AnswerAsync(MfaAction action, StatusProvider statusProvider)
    {
        // This answer carries no code, only the FIDO2 flag.
        action.Fido2 = true;
        return action.SubmitAsync();
    }
}

/// <summary>
/// The authenticator's PIN goes as the code of the FIDO2 answer.
/// </summary>
public class RespondMfaFido2PinContractLogic(RespondMfaContract contract) : UserActionContractLogic<RespondMfaContract, MfaAction>(contract)
{
    protected override Task AnswerAsync(MfaAction action, StatusProvider statusProvider)
    {
        action.Fido2 = true;
        action.Otp = Contract.Pin;
        return action.SubmitAsync();
    }
}

public class RespondMfaPushContractLogic(UserActionContract contract) : UserActionContractLogic<UserActionContract, MfaAction>(contract)
{
    protected override Task AnswerAsync(MfaAction action, StatusProvider statusProvider)
    {
        // A push approval takes nothing from the contract beyond the id.
        action.Push = true;
        return action.SubmitAsync();
    }
}

public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract)
    : UserActionContractLogic<RespondCredentialsContract, EnterPasswordCredentialsAction>(contract)
{
    protected override Task AnswerAsync(EnterPasswordCredentialsAction action, StatusProvider statusProvider)
    {
        action.Password = Contract.Password;
        return action.SubmitAsync();
    }
}

public class RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract)
    : UserActionContractLogic<RespondCertificatePinContract, EnterPasswordCertificatePinAction>(contract)
{
    protected override Task AnswerAsync(EnterPasswordCertificatePinAction action, StatusProvider statusProvider)
    {
        action.Pin = Contract.Pin;
        return action.SubmitAsync();
    }
}

/// <summary>
/// Accepting the profile configuration approves the stored one, then applies it.
/// </summary>
public class RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract)
    : UserActionContractLogic<RespondGenericContract, ProfileConfigurationUpdateAction>(contract)
{
    protected override async Task AnswerAsync(ProfileConfigurationUpdateAction action, StatusProvider statusProvider)
    {
        // The approval is awaited first; if it throws, the action is not submitted.
        await statusProvider.SetupLogic.AcceptUserApprovalAsync().ConfigureAwait(false);
        await action.SubmitAsync().ConfigureAwait(false);
    }
}

/// <summary>
/// Backs out of the user action with the id; with no such action, the pending login form goes back
/// to its first step.
/// </summary>
public class RespondUserActionBackLogic(RespondGenericContract contract) : ContractLogicBase<RespondGenericContract>(contract)
{
    public override async Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        var userAction = statusProvider.GetUserActionFromId(Contract.Id);
        if (userAction != null)
        {
            // An action of any kind with this id is cancelled. The login fallback is tried only
            // when the id names no action, and it does not use the id.
            await userAction.CancelAsync().ConfigureAwait(false);
        }
        else if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is LoginAction loginAction)
        {
            await loginAction.SubmitWithLinksAsync(goToLogin: true).ConfigureAwait(false);
        }
        else
        {
            throw new ErrorMessageException(DisplayMessages.ActionNotAvailable);
        }

        return ResponseContract.Ok;
    }
}

/// <summary>
/// After a failover to a fallback profile, the user asks to go back to the preferred profiles of
/// the group: they count as available again and are signed in to automatically.
/// </summary>
public class RespondReconnectFallbackProfile(RespondGenericContract contract) : ContractLogicBase<RespondGenericContract>(contract)
{
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        // The failover notice and the unavailable marks are cleared and auto-login is switched on
        // before the selected profile is refreshed; the state goes to the UIs last, once all of
        // these are done.
        statusProvider.ClearCollectiveFailoverJustCompleted();
        statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        statusProvider.ShouldAutoLogin = true;
        statusProvider.SetupLogic.RefreshSelectedProfile();
        statusProvider.SendCurrentState();
        return Done;
    }
}

/// <summary>
/// The user stays on the fallback profile.
/// </summary>
public class RespondCancelReconnectFallbackProfile(RespondGenericContract contract) : ContractLogicBase<RespondGenericContract>(contract)
{
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        // Only the failover notice is cleared; the unavailable marks and the selected profile stay
        // as they are.
        statusProvider.ClearCollectiveFailoverJustCompleted();
        statusProvider.SendCurrentState();
        return Done;
    }
}

/// <summary>
/// The user picked an app shortcut; the session's action center opens it.
/// </summary>
public class AppTriggeredContractLogic(AppTriggeredContract contract) : ContractLogicBase<AppTriggeredContract>(contract)
{
    public override async Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        // A missing action center and a launch that reports failure both give the same error; with
        // no action center, nothing is launched.
        if (statusProvider.ActionCenter == null || !await statusProvider.ActionCenter.LaunchAppShortcutAsync(Contract.Id).ConfigureAwait(false))
        {
            throw new ErrorMessageException(DisplayMessages.ActionNotAvailable);
        }

        return ResponseContract.Ok;
    }
}

/// <summary>
/// The user dropped an app launch; a user action waiting on it (if the id names one) is cancelled.
/// </summary>
public class AppCancelledContractLogic(AppCancelledContract contract) : ContractLogicBase<AppCancelledContract>(contract)
{
    public override async Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        // Unlike the other handlers, an id that names no action is not an error here, and the call
        // still answers OK.
        var userAction = statusProvider.GetUserActionFromId(Contract.Id);
        if (userAction != null)
        {
            await userAction.CancelAsync().ConfigureAwait(false);
        }

        return ResponseContract.Ok;
    }
}
