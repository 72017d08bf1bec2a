using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// One call from the UI: acts through the status provider and answers with a response; a failure
/// is thrown as an ErrorMessageException.
/// </summary>
public abstract class ContractLogicBase
{
    protected static readonly Task<ResponseContract> Done = Task.FromResult(ResponseContract.Ok);

    public abstract Task<ResponseContract> ExecuteAsync(StatusProvider statusProvider);

    protected static Profile FindProfile(StatusProvider statusProvider, string id) =>
        statusProvider.SetupLogic.ListProfiles().FirstOrDefault(profile => profile.ExtractedId == id) ??
        throw new ErrorMessageException(DisplayMessages.ProfileNotFound);
}

public abstract class ContractLogicBase<TContract> : ContractLogicBase
{
    protected readonly TContract Contract;

    protected ContractLogicBase(TContract contract)
    {
        Contract = contract;
    }
}
