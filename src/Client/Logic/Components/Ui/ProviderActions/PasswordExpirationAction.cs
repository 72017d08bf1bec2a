using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A message telling the user when the password expires, acknowledged like any message. Only one
/// is pending at a time; a sign-in without a warning removes it.
/// </summary>
public class PasswordExpirationAction : DisplayMessageAction
{
    public override string Type => "passwordExpiration";

    private const string FixedId = "password-expiration";

    public PasswordExpirationAction(string message, DateTime expires) : base(FixedId, message, null)
    {
        Expires = expires;
    }

    public DateTime Expires { get; }

    public override string ToString()
    {
        return $"Message: {Message}, Expires: {Expires:u}";
    }
}
