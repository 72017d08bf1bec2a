// Stands in for a FIDO2 security key and the native library that talks to it: a key with the PIN 1234 that signs the controller's challenge with a key pair it makes when it starts.
using System.Security.Cryptography;
using System.Text;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public static class Fido2Authenticator
{
    private const string Pin = "1234";
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// The signed challenge (base64), or null when the PIN is missing or wrong.
    /// </summary>
    public static string GetAssertion(string challenge, string pin) =>
        pin == Pin ? Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256)) : null;
}
