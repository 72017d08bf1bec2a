using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Makes the VPN certificate's key and request, and joins the signed certificate with the key.
/// </summary>
public class SslProvider : ISslProvider
{
    private const int KeySize = 2048;

    public RsaKeyPair GenerateKeyPair()
    {
        using var rsa = RSA.Create(KeySize);
        // The controller sets the subject from the claims token; this one only fills the request.
        var request = new CertificateRequest("CN=vpn-client", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new RsaKeyPair(request.CreateSigningRequestPem(), rsa.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>
    /// Throws when the certificate is not PEM or was not issued for this key.
    /// </summary>
    public string CreateCertificate(RsaKeyPair rsaKeyPair, string signedCertificate)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(rsaKeyPair.PrivateKey);
        using var certificate = X509Certificate2.CreateFromPem(signedCertificate);
        using var withKey = certificate.CopyWithPrivateKey(rsa);
        return withKey.ExportCertificatePem() + "\n" + rsaKeyPair.PrivateKey;
    }
}
