using System;

namespace Shared.Client.Logic.IdentityProviders.Handler;

public class ProviderHandlerFactory
{
    private readonly Action<string, Guid?> _sendSamlLink;

    /// <summary>
    /// sendSamlLink hands a sign-in link to the UI (all UIs when the instance is null) to open in
    /// the browser.
    /// </summary>
    public ProviderHandlerFactory(Action<string, Guid?> sendSamlLink)
    {
        _sendSamlLink = sendSamlLink;
    }

    /// <summary>
    /// Null for providers that sign in inside the client.
    /// </summary>
    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider)
    {
        return identityProvider is SamlProvider samlProvider ? new SamlHandler(samlProvider, _sendSamlLink) : null;
    }
}
