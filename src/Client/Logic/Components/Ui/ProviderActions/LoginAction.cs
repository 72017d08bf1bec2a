/*
 * Base for login actions: submission runs through the processing flow, and a service response is
 * rejected unless a subclass overrides it.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class LoginAction : ProcessingAction, ILoginAction
{
    public bool GoToLogin { get; private set; }

    public bool Authenticating
    {
        get => Processing;
        set => Processing = value;
    }

    public async Task SubmitWithLinksAsync(bool goToLogin = false)
    {
        // GoToLogin is set before submission starts so that processing can read it, and this is
        // its only setter.
        GoToLogin = goToLogin;
        await SubmitWithProcessingAsync().ConfigureAwait(false);
    }

    public Task PlapResponseAsync(IConfiguratorManager configurationManager)
    {
        return ServiceResponseAsync(configurationManager);
    }

    public virtual Task ServiceResponseAsync(IConfiguratorManager configurationManager)
    {
        throw new ProviderNotSupportedException("Identity provider is not supported");
    }
}
