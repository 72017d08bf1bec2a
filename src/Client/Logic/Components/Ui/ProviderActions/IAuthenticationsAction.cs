namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A login form of a first sign-in step, which may remember the user and run as auto sign-in.
/// </summary>
public interface IAuthenticationsAction
{
    bool RememberMe { get; set; }
    bool UseStoredCredentials { get; set; }
    bool AutoLoginOngoing { get; set; }
}
