namespace Shared.Client.Logic.IdentityProviders.Interfaces;

/// <summary>
/// A provider whose user chose whether the client keeps what they signed in with.
/// </summary>
public interface IRememberMe
{
    bool RememberMe { get; set; }
}
