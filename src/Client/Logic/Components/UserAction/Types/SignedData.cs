using System;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Proof of holding the user's certificate: Data signed with its private key (RSA, SHA-256,
/// PKCS#1, base64), with the certificate itself (PEM) to check it against.
/// </summary>
public class SignedData
{
    [JsonPropertyName("data")] public string Data { get; set; }
    [JsonPropertyName("signature")] public string Signature { get; set; }
    [JsonPropertyName("certificate")] public string Certificate { get; set; }

    /// <summary>
    /// Signs the current UTC time (ISO 8601) with the certificate.
    /// </summary>
    public static SignedData Create(SecureCertificate certificate)
    {
        var data = DateTimeOffset.UtcNow.ToString("O");
        return new SignedData
        {
            Data = data,
            Signature = Convert.ToBase64String(certificate.Sign(Encoding.UTF8.GetBytes(data))),
            Certificate = certificate.Certificate.ExportCertificatePem()
        };
    }
}
