namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// An answer to a password remedy: exactly one of Password, SamlToken, IdToken or SignedData is
/// set, depending on how the user signs in.
/// </summary>
public class EnterPasswordInfo
{
    public RemedyProperties RemedyProperties { get; set; }
    public string Password { get; set; }
    public string SamlToken { get; set; }
    public string IdToken { get; set; }
    public SignedData SignedData { get; set; }

    /// <summary>
    /// Only says which kind of answer is carried, never the secret.
    /// </summary>
    public override string ToString()
    {
        var kind = SignedData != null ? "certificate" : !string.IsNullOrEmpty(SamlToken) ? "saml" : !string.IsNullOrEmpty(IdToken) ? "id token" : "password";
        return $"[EnterPasswordInfo: {RemedyProperties}, Kind: {kind}]";
    }
}
