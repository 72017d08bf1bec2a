/*
 * Handlers for incoming calls that change profiles and client settings. Each class wraps one
 * deserialized contract, passes it to the ContractLogicBase constructor and reads it back through
 * Contract. Its ExecuteAsync then applies the contract to the StatusProvider. Most handlers return
 * the base's Done right after the change is handed over. The approval, profile-URL and update
 * handlers await their work and answer ResponseContract.Ok only after it finishes. Failures meant
 * for the user are raised as ErrorMessageException, carrying only the text to show.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

// The calls that change profiles, settings and the client itself.

public class SetProfileContractLogic(SetProfileContract contract) : ContractLogicBase<SetProfileContract>(contract)
{
    /// <summary>
    /// Resolves the contract's profile string with the base's FindProfile and switches to that
    /// profile's ExtractedId.
    /// </summary>
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SwitchProfile(FindProfile(statusProvider, Contract.Profile).ExtractedId);
        return Done;
    }
}

/// <summary>
/// Takes the same SetProfileContract as SetProfileContractLogic; only the action on the found
/// profile differs.
/// </summary>
public class RemoveProfileContractLogic(SetProfileContract contract) : ContractLogicBase<SetProfileContract>(contract)
{
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetupLogic.RemoveProfileAsync(FindProfile(statusProvider, Contract.Profile));
        return Done;
    }
}

public class SetAutoStartContractLogic(SetAutoStartContract contract) : ContractLogicBase<SetAutoStartContract>(contract)
{
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetAutoStart(Contract.AutoStart);
        return Done;
    }
}

public class SetAutoSamlContractLogic(SetAutoSamlContract contract) : ContractLogicBase<SetAutoSamlContract>(contract)
{
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetAutoSaml(Contract.AutoSaml);
        return Done;
    }
}

public class SetPinCachingContractLogic(SetPinCachingContract contract) : ContractLogicBase<SetPinCachingContract>(contract)
{
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetPinCaching(Contract.PinCaching);
        return Done;
    }
}

public class SetLocaleContractLogic(SetLocaleContract contract) : ContractLogicBase<SetLocaleContract>(contract)
{
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetLocale(Contract.Locale);
        return Done;
    }
}

/// <summary>
/// The version passed on is the browser's.
/// </summary>
public class SetSystemInformationContractLogic(SetSystemInformationContract contract) : ContractLogicBase<SetSystemInformationContract>(contract)
{
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        // The browser's Version fills the version argument, and the whole Browser object is passed
        // again after DeviceId. When no browser is sent, the version is null.
        statusProvider.SetSystemInformation(Contract.Locale, Contract.Os, Contract.Browser?.Version, Contract.DeviceId,
            Contract.Browser, Contract.Host);
        return Done;
    }
}

/// <summary>
/// The user approves the stored profile configuration; the answer comes once the setup has taken
/// the approval.
/// </summary>
public class VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : ContractLogicBase<VerifyUserApprovalContract>(contract)
{
    public override async Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        await statusProvider.SetupLogic.AcceptUserApprovalAsync().ConfigureAwait(false);
        return ResponseContract.Ok;
    }
}

/// <summary>
/// A URL handed over by the system: the identity provider's sign-in callback goes to the SAML
/// sign-in waiting for it; any other URL is a profile URL, and the answer comes once the profile
/// is made (or with the reason it could not be).
/// </summary>
public class SetMimeUrlContractLogic(UrlContract contract) : ContractLogicBase<UrlContract>(contract)
{
    public override async Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        // A sign-in callback is consumed here and nothing else happens. Only a URL the SAML
        // handler does not claim falls through to profile creation.
        if (SamlHandler.HandleCallbackUrl(Contract.Url))
        {
            return ResponseContract.Ok;
        }

        // Set before creation starts, so the new profile sees the caller's choice. AutoLogin is
        // true when the caller omits it.
        statusProvider.ShouldAutoLogin = Contract.AutoLogin;
        await statusProvider.SetupLogic.CreateNewProfileAsync(Contract.Url).ConfigureAwait(false);
        return ResponseContract.Ok;
    }
}

public class ValidateUrlContractLogic(UrlContract contract) : ContractLogicBase<UrlContract>(contract)
{
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        try
        {
            // Only validity matters: the parsed output is discarded. The profiles controlled by
            // admin collectives are passed along to the check.
            UrlFormatter.ValidateControllerUrl(Contract.Url, statusProvider.ProfilesControlledByAdminCollectives, out _);
        }
        catch (UrlException e)
        {
            // Rethrows with only the URL error's user-friendly text, so the UrlException itself is
            // not passed on.
            throw new ErrorMessageException(e.UserFriendlyError);
        }

        return Done;
    }
}

public class GetEntitlementsContractLogic(EmptyContract contract) : ContractLogicBase<EmptyContract>(contract)
{
    /// <summary>
    /// Synchronous: the session details handler's entitlements become the response's Result.
    /// </summary>
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider) =>
        Task.FromResult(new ResponseContract { Result = statusProvider.SessionDetailsHandler.GetEntitlementsContracts() });
}

public class RespondClientUpdateContractLogic(EmptyContract contract) : ContractLogicBase<EmptyContract>(contract)
{
    public override async Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        // StartUpdatingAsync reports failure through the tuple rather than by throwing. A failed
        // start is raised with the error's Message.
        var (succeeded, errorMessage) = await statusProvider.StartUpdatingAsync().ConfigureAwait(false);
        if (!succeeded)
        {
            throw new ErrorMessageException(errorMessage.Message);
        }

        return ResponseContract.Ok;
    }
}

public class AbortProfileSelectionContractLogic(EmptyContract contract) : ContractLogicBase<EmptyContract>(contract)
{
    public override Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.AbortProfileSelection();
        return Done;
    }
}
