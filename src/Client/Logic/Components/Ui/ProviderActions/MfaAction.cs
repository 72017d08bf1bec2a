using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks for a second factor. Seed tells the UI what to show (a new secret, a RADIUS challenge, a
/// push or a FIDO2 challenge); the UI answers with Otp, or with Push or Fido2 set.
/// </summary>
public class MfaAction : UserAction
{
    public override string Type => "mfa";

    public MfaAction(string id, string message, string title, string groupId) : base(id, message, title, groupId)
    {
    }

    public IOtpSeed Seed { get; set; }
    public string Otp { get; set; }
    public bool Push { get; set; }
    public bool Fido2 { get; set; }

    /// <summary>
    /// The code is never printed.
    /// </summary>
    public override string ToString()
    {
        return $"Message: {Message}, Seed: {Seed?.GetType().Name}";
    }
}
