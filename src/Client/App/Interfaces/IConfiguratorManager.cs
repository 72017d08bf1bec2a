using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Sign-in data given by whoever set up the client, used to answer login forms without a user.
/// </summary>
public interface IConfiguratorManager
{
    /// <summary>
    /// Null when none were given.
    /// </summary>
    Credentials GetCredentials();
}
