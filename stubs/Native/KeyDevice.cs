// Stands in for a smart card (a device that holds private keys behind a PIN) and its native library: its certificates are in the user's certificate store without their keys; each key is a PKCS#12 file protected by the PIN, named by the certificate's SHA-256 thumbprint, in the folder "key-device" of the user's local application data.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Extensions;

namespace Shared.Client.Tokens;

public static class KeyDevice
{
    public static string Folder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "key-device");

    public static bool HoldsKey(X509Certificate2 certificate) => File.Exists(KeyPath(certificate));

    public static bool Unlocks(X509Certificate2 certificate, string pin)
    {
        try
        {
            X509CertificateLoader.LoadPkcs12FromFile(KeyPath(certificate), pin ?? "").Dispose();
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// RSA with SHA-256 and PKCS#1 padding; a missing or wrong PIN throws a CryptographicException.
    /// </summary>
    public static byte[] Sign(X509Certificate2 certificate, string pin, byte[] data)
    {
        using var key = X509CertificateLoader.LoadPkcs12FromFile(KeyPath(certificate), pin ?? "");
        using var rsa = key.GetRSAPrivateKey();
        return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    private static string KeyPath(X509Certificate2 certificate) => Path.Combine(Folder, certificate.GetSha256ThumbprintLower() + ".p12");
}
