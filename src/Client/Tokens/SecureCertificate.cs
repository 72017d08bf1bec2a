using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Extensions;

namespace Shared.Client.Tokens;

/// <summary>
/// A user certificate with its private key, used to sign in, and the pin cached for it.
/// </summary>
public class SecureCertificate
{
    public SecureCertificate(X509Certificate2 certificate)
    {
        Certificate = certificate;
    }

    public X509Certificate2 Certificate { get; }

    /// <summary>
    /// What the UI shows of the certificate.
    /// </summary>
    public string Subject => Certificate.Subject;

    /// <summary>
    /// The key is on a device (KeyDevice) that signs only with the PIN.
    /// </summary>
    public bool KeyOnDevice => !Certificate.HasPrivateKey;

    /// <summary>
    /// The key is here, or the device takes the PIN.
    /// </summary>
    public bool CanSign() => !KeyOnDevice || KeyDevice.Unlocks(Certificate, Pin);

    /// <summary>
    /// The lower-case SHA-256 thumbprint.
    /// </summary>
    public string Id => Certificate.GetSha256ThumbprintLower();

    public string Pin { get; set; }

    public void RemoveCertificatePin()
    {
        Pin = null;
    }

    /// <summary>
    /// RSA with SHA-256 and PKCS#1 padding.
    /// </summary>
    public byte[] Sign(byte[] data)
    {
        if (KeyOnDevice)
        {
            return KeyDevice.Sign(Certificate, Pin, data);
        }
        using var key = Certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA private key.");
        return key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// The current user's personal certificates that have a private key, here or on the device.
    /// </summary>
    public static List<SecureCertificate> FromCurrentUserStore()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Where(certificate => certificate.HasPrivateKey || KeyDevice.HoldsKey(certificate))
                                 .Select(certificate => new SecureCertificate(certificate)).ToList();
    }
}
