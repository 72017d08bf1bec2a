using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Extensions
{
    public static class CertificateExtensions
    {
        /// <summary>
        /// The SHA-256 hash of the certificate's DER bytes as lower case hex, the form a CA fingerprint takes.
        /// </summary>
        public static string GetSha256ThumbprintLower(this X509Certificate2 certificate)
        {
            return Convert.ToHexString(SHA256.HashData(certificate.RawData)).ToLowerInvariant();
        }

        /// <summary>
        /// The fingerprint of a PEM certificate.
        /// </summary>
        public static string GetSha256ThumbprintLower(this string pemCertificate)
        {
            using var certificate = X509Certificate2.CreateFromPem(pemCertificate);
            return certificate.GetSha256ThumbprintLower();
        }
    }
}
