using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gets a new token from a provider that signs in outside the client (in the browser).
/// </summary>
public abstract class ProviderHandler
{
    /// <summary>
    /// Starts getting a token; onTokenReceived runs once the provider holds it. renewal tells a
    /// renewal of a running session from a first sign-in.
    /// </summary>
    public abstract Task RenewTokenAsync(Func<Task> onTokenReceived, Guid? liveAppInstance, bool renewal, bool autoLogin);

    /// <summary>
    /// Stops waiting for the token.
    /// </summary>
    public abstract void CleanUp();
}
