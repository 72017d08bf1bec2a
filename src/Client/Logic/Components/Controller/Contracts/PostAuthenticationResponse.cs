namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// What a sign-in leaves for the user to see afterwards.
/// </summary>
public class PostAuthenticationResponse
{
    public PasswordWarningContract PasswordWarning { get; set; }
}
