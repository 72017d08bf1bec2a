using Shared.Client.App.Interfaces;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.App;

/// <summary>
/// Holds the credentials the program was started with.
/// </summary>
public class ConfiguratorManager : IConfiguratorManager
{
    private readonly Credentials _credentials;

    public ConfiguratorManager(Credentials credentials)
    {
        _credentials = credentials;
    }

    public Credentials GetCredentials() => _credentials;
}
