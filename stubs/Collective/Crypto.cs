// Stands in for the controller's certificate authority and signing keys: a CA (and a next CA) made
// at start, the HTTPS server certificate, VPN certificates for the client's public keys, RS256 JWTs
// and TOTP codes.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Collective;

public class Pki
{
    public X509Certificate2 Ca { get; private set; }
    public X509Certificate2 NextCa { get; private set; }
    public X509Certificate2 ServerCertificate { get; private set; }
    public bool MovedToNextCa { get; private set; }
    private readonly RSA _jwtKey = RSA.Create(2048);

    public Pki(bool nextCa)
    {
        Ca = CreateCa("Collective CA");
        NextCa = nextCa ? CreateCa("Collective Next CA") : null;
        ServerCertificate = CreateServerCertificate(Ca);
    }

    /// <summary>
    /// The next CA becomes the CA: it issues the HTTPS server certificate and the VPN certificates from now on.
    /// False when there is no next CA.
    /// </summary>
    public bool MoveToNextCa()
    {
        if (NextCa == null) return false;
        ServerCertificate = CreateServerCertificate(NextCa);
        (Ca, NextCa, MovedToNextCa) = (NextCa, null, true);
        return true;
    }

    private static X509Certificate2 CreateServerCertificate(X509Certificate2 ca)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var signed = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), Serial());
        using var withKey = signed.CopyWithPrivateKey(key);
        // Loaded again from PKCS#12 so the TLS stack gets a certificate whose key it can use.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    private static X509Certificate2 CreateCa(string name)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    }

    private static byte[] Serial() => RandomNumberGenerator.GetBytes(12);

    public static string Pem(X509Certificate2 certificate) => certificate.ExportCertificatePem();

    /// <summary>Lower-case hex SHA-256 of the DER: the CA fingerprint of the profile URL.</summary>
    public static string Fingerprint(X509Certificate2 certificate) =>
        Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));

    /// <summary>
    /// The client's RSA public key (a PEM signing request, a PEM key, or bare base64 SubjectPublicKeyInfo) signed by
    /// the CA into a client certificate for the distinguished name; PEM out.
    /// </summary>
    public string SignPublicKey(string publicKey, string distinguishedName)
    {
        using var rsa = RSA.Create();
        if (publicKey.Contains("CERTIFICATE REQUEST"))
        {
            var csr = CertificateRequest.LoadSigningRequestPem(publicKey, HashAlgorithmName.SHA256);
            rsa.ImportSubjectPublicKeyInfo(csr.PublicKey.ExportSubjectPublicKeyInfo(), out _);
        }
        else if (publicKey.Contains("-----BEGIN"))
        {
            rsa.ImportFromPem(publicKey);
        }
        else
        {
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        }

        var request = new CertificateRequest(new X500DistinguishedName(distinguishedName), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        using var certificate = request.Create(Ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30), Serial());
        return Pem(certificate);
    }

    public string SignJwt(JsonObject payload)
    {
        string header = Base64Url.EncodeToString("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"u8);
        string body = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        byte[] signature = _jwtKey.SignData(Encoding.ASCII.GetBytes(header + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return header + "." + body + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>The payload of a JWT this stand-in signed; null when it is malformed or not ours.</summary>
    public JsonObject ReadJwt(string jwt)
    {
        try
        {
            var parts = jwt?.Split('.');
            if (parts is not { Length: 3 }) return null;
            bool valid = _jwtKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return valid ? JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) as JsonObject : null;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }
}

/// <summary>RFC 6238 codes: HMAC-SHA1, 30-second steps, six digits, one step of clock skew allowed.</summary>
public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewSecret()
    {
        var bytes = RandomNumberGenerator.GetBytes(20);
        var text = new StringBuilder();
        for (int bit = 0; bit + 5 <= bytes.Length * 8; bit += 5)
        {
            int value = ((bytes[bit / 8] << 8 | (bit / 8 + 1 < bytes.Length ? bytes[bit / 8 + 1] : 0)) >> (11 - bit % 8)) & 31;
            text.Append(Alphabet[value]);
        }
        return text.ToString();
    }

    private static byte[] Decode(string secret)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in secret.TrimEnd('=').ToUpperInvariant())
        {
            buffer = buffer << 5 | Alphabet.IndexOf(c);
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
            }
        }
        return bytes.ToArray();
    }

    public static string Code(string secret, long step)
    {
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(Decode(secret), counter);
        int offset = hash[^1] & 0xf;
        int value = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;

    public static bool Check(string secret, string code) =>
        !string.IsNullOrEmpty(secret) && code != null && new[] { Now - 1, Now, Now + 1 }.Any(step => Code(secret, step) == code.Trim());
}
