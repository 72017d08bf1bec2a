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
    /// The lower-case SHA-256 thumbprint.
    /// </summary>
    public string Id => Certificate.GetSha256ThumbprintLower();

    private string _pin;

    public string Pin
    {
        get => _pin;
        set
        {
            _pin = value;
            PinRequired |= value != null;
        }
    }

    /// <summary>
    /// Once a PIN was given, the key needs one: when the PIN is not kept, it is asked for again.
    /// </summary>
    public bool PinRequired { get; private set; }

    public void RemoveCertificatePin()
    {
        Pin = null;
    }

    /// <summary>
    /// RSA with SHA-256 and PKCS#1 padding.
    /// </summary>
    public byte[] Sign(byte[] data)
    {
        using var key = Certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA private key.");
        return key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// The current user's personal certificates that have a private key.
    /// </summary>
    public static List<SecureCertificate> FromCurrentUserStore()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Where(certificate => certificate.HasPrivateKey)
                                 .Select(certificate => new SecureCertificate(certificate)).ToList();
    }
}
