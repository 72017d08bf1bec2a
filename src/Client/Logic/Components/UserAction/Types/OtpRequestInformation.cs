namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// An answer to an OTP remedy as it goes to the controller. State is set for a RADIUS challenge;
/// Timeout is the extra seconds the request may take.
/// </summary>
public class OtpRequestInformation
{
    public RemedyProperties RemedyProperties { get; set; }
    public string Otp { get; set; }
    public string State { get; set; }
    public int Timeout { get; set; }
    public bool SendPassword { get; set; }
    public bool Push { get; set; }
    public bool FIDO2 { get; set; }

    /// <summary>
    /// The OTP itself is left out.
    /// </summary>
    public override string ToString()
    {
        return $"[OtpRequestInformation: {RemedyProperties}, Push: {Push}, FIDO2: {FIDO2}, SendPassword: {SendPassword}, Radius: {State != null}]";
    }
}
