namespace Shared.Client.Types.RsaKey;

/// <summary>
/// A fresh RSA key for a VPN certificate. PublicKey is the public key as the controller wants
/// it: a PEM certificate signing request made with the key. PrivateKey is PKCS#8 PEM.
/// </summary>
public class RsaKeyPair
{
    public RsaKeyPair(string publicKey, string privateKey)
    {
        PublicKey = publicKey;
        PrivateKey = privateKey;
    }

    public string PublicKey { get; }

    public string PrivateKey { get; }
}
