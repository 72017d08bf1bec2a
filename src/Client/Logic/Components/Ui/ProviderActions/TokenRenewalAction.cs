namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to sign in again before the session's claims token runs out. Type says how:
/// renewCredentials (Password), renewCertificate (a Pin may come with it) or renewExternal (the
/// identity provider in a browser). Only one is pending at a time.
/// </summary>
public class TokenRenewalAction : UserAction
{
    public const string Credentials = "renewCredentials";
    public const string Certificate = "renewCertificate";
    public const string External = "renewExternal";

    private const string FixedId = "token-renewal";

    public TokenRenewalAction(string type, string message) : base(FixedId, message, null, null)
    {
        Type = type;
    }

    public override string Type { get; }
    public string Password { get; set; }
    public string Pin { get; set; }

    public override string ToString()
    {
        return $"Type: {Type}, Message: {Message}";
    }
}
