using System.Security;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// The calls that answer the session's pending login form.

/// <summary>
/// Fills in the pending login form, which must be of the expected kind, and submits it.
/// </summary>
public abstract class LoginContractLogic<TContract, TAction>(TContract contract) : ContractLogicBase<TContract>(contract)
    where TAction : LoginAction
{
    public override async Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is not TAction action)
        {
            throw new ErrorMessageException(DisplayMessages.ActionNotAvailable);
        }

        Fill(action);
        await action.SubmitWithLinksAsync().ConfigureAwait(false);
        return ResponseContract.Ok;
    }

    protected abstract void Fill(TAction action);
}

/// <summary>
/// The password is kept encrypted with the app's key from here on.
/// </summary>
public class LoginCredentialsContractLogic(LoginCredentialsContract contract, byte[] cryptoKey)
    : LoginContractLogic<LoginCredentialsContract, CredentialsLoginAction>(contract)
{
    protected override void Fill(CredentialsLoginAction action)
    {
        action.Username = Contract.Username;
        action.Password = Contract.Password == null ? null : new SecureBytes(Contract.Password, cryptoKey);
        action.RememberMe = Contract.RememberMe;
        action.UseStoredCredentials = Contract.UseStoredCredentials;
    }
}

/// <summary>
/// The browser sign-in link goes back to the UI connection named by LiveAppInstance.
/// </summary>
public class LoginSamlContractLogic(LoginSamlContract contract) : LoginContractLogic<LoginSamlContract, ExternalLoginAction>(contract)
{
    protected override void Fill(ExternalLoginAction action)
    {
        action.SwitchUser = Contract.SwitchUser;
        action.LiveAppInstance = Contract.LiveAppInstance;
    }
}

public class LoginCertificateContractLogic(LoginCertificateContract contract)
    : LoginContractLogic<LoginCertificateContract, CertificateLoginAction>(contract)
{
    protected override void Fill(CertificateLoginAction action) => action.SetCertificateThumbprint(Contract.Thumbprint);
}

/// <summary>
/// Either the PIN of the selected certificate or, with CancelPin, the user closing the PIN prompt.
/// </summary>
public class LoginCertificatePinContractLogic(LoginCertificateContract contract)
    : LoginContractLogic<LoginCertificateContract, CertificateLoginAction>(contract)
{
    protected override void Fill(CertificateLoginAction action)
    {
        if (Contract.CancelPin)
        {
            action.SetCancelPin();
            return;
        }

        var pin = new SecureString();
        foreach (var character in Contract.Pin ?? "")
        {
            pin.AppendChar(character);
        }
        pin.MakeReadOnly();
        action.Pin = pin;
    }
}

/// <summary>
/// Reads the certificates available for sign-in again.
/// </summary>
public class LoginCertificateRefreshLogic(LoginCertificateContract contract)
    : LoginContractLogic<LoginCertificateContract, CertificateLoginAction>(contract)
{
    protected override void Fill(CertificateLoginAction action) => action.Refresh = true;
}

public class LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : LoginContractLogic<LoginMfaCodeContract, OtpLoginAction>(contract)
{
    protected override void Fill(OtpLoginAction action) => action.Otp = Contract.Pin;
}

public class LoginMfaFido2ContractLogic(EmptyContract contract) : LoginContractLogic<EmptyContract, OtpLoginAction>(contract)
{
    protected override void Fill(OtpLoginAction action) => action.Fido2 = true;
}

/// <summary>
/// The authenticator's PIN goes as the code of the FIDO2 answer.
/// </summary>
public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : LoginContractLogic<LoginMfaCodeContract, OtpLoginAction>(contract)
{
    protected override void Fill(OtpLoginAction action)
    {
        action.Fido2 = true;
        action.Otp = Contract.Pin;
    }
}

public class LoginMfaPushContractLogic(EmptyContract contract) : LoginContractLogic<EmptyContract, OtpLoginAction>(contract)
{
    protected override void Fill(OtpLoginAction action) => action.Push = true;
}

/// <summary>
/// Clears the error shown on the login form, if a form is pending.
/// </summary>
public class RemoveLoginErrorContractLogic(RespondGenericContract contract) : ContractLogicBase<RespondGenericContract>(contract)
{
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.RemoveErrorMessage();
        statusProvider.SendCurrentState();
        return Done;
    }
}

/// <summary>
/// No automatic sign-in until the user asks for one again.
/// </summary>
public class CancelAutoLoginContractLogic(EmptyContract contract) : ContractLogicBase<EmptyContract>(contract)
{
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.ShouldAutoLogin = false;
        statusProvider.SendCurrentState();
        return Done;
    }
}

public class CancelLoginContractLogic(EmptyContract contract) : ContractLogicBase<EmptyContract>(contract)
{
    public override async Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        var action = statusProvider.GetPendingConsumerActions().FindFirstLoginAction() ??
                     throw new ErrorMessageException(DisplayMessages.ActionNotAvailable);
        await action.CancelAsync().ConfigureAwait(false);
        return ResponseContract.Ok;
    }
}
