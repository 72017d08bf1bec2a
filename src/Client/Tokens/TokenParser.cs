/*
 * Reads the JWTs the controller hands out and builds the unsigned device claims JWT. Every token
 * goes through SplitJwt, then ReadPart, which Base64Url-decodes one part and deserializes its
 * JSON. Any malformed input therefore surfaces as FormatException. ParseClaimsToken and
 * ParseAuthorizationData only read payloads and never check signatures; ParseJwt is the one method
 * that verifies an RS256 signature against a PEM public key. CreateDeviceClaimsToken works the
 * other way round, writing a header and payload with an empty signature.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// Reads the JWTs the controller hands out and writes the unsigned device claims token.
/// </summary>
public static class TokenParser
{
    /// <summary>
    /// Only "alg" is read; ParseJwt uses it to refuse anything that is not RS256.
    /// </summary>
    private class JwtHeader
    {
        [JsonPropertyName("alg")] public string Algorithm { get; set; }
    }

    /// <summary>
    /// "exp" is in Unix seconds. When the key is absent it deserializes as 0, which the parser
    /// treats as never expiring.
    /// </summary>
    private class ClaimsTokenPayload
    {
        [JsonPropertyName("jti")] public string TokenId { get; set; }
        [JsonPropertyName("sub")] public string Username { get; set; }
        [JsonPropertyName("distinguishedName")] public string DistinguishedName { get; set; }
        [JsonPropertyName("exp")] public long Expiration { get; set; }
    }

    private class EntitlementTokenPayload
    {
        [JsonPropertyName("jti")] public string TokenId { get; set; }
        [JsonPropertyName("exp")] public long Expiration { get; set; }
        [JsonPropertyName("allocatedIpv4")] public string AllocatedIpv4 { get; set; }
        [JsonPropertyName("allocatedIpv6")] public string AllocatedIpv6 { get; set; }
        [JsonPropertyName("site")] public SiteInfo Site { get; set; }
        [JsonPropertyName("entitlements")] public List<EntitlementContract> Entitlements { get; set; }
    }

    /// <summary>
    /// Serialized into the device claims token as "claims" plus "iat", the issue time in Unix
    /// seconds.
    /// </summary>
    private class DeviceClaimsPayload
    {
        [JsonPropertyName("claims")] public IReadOnlyDictionary<string, string> Claims { get; set; }
        [JsonPropertyName("iat")] public long IssuedAt { get; set; }
    }

    /// <summary>
    /// Throws InvalidClaimsTokenException when the token is missing, malformed or has no id.
    /// </summary>
    public static ClaimsToken ParseClaimsToken(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            throw new InvalidClaimsTokenException("No claims token was received.");
        }

        ClaimsTokenPayload payload;
        try
        {
            // Index 1 is the payload. The header and signature are not read here, and the
            // signature is never verified.
            payload = ReadPart<ClaimsTokenPayload>(SplitJwt(token)[1]);
        }
        catch (FormatException e)
        {
            throw new InvalidClaimsTokenException($"The claims token cannot be read. {e.Message}", e);
        }

        // The payload is null when the middle part decodes to the JSON literal null, hence the
        // null-conditional access.
        if (string.IsNullOrEmpty(payload?.TokenId))
        {
            throw new InvalidClaimsTokenException("The claims token has no id.");
        }

        // The expiry here is UTC, unlike an entitlement token's local time. An "exp" of 0 (or a
        // missing one) becomes DateTime.MaxValue, so such a token never counts as expired.
        return new ClaimsToken(token, new ClaimsTokenInfo
        {
            TokenId = payload.TokenId,
            Username = payload.Username,
            DistinguishedName = payload.DistinguishedName,
            ExpirationTime = payload.Expiration == 0 ? DateTime.MaxValue : DateTimeOffset.FromUnixTimeSeconds(payload.Expiration).UtcDateTime
        });
    }

    /// <summary>
    /// A malformed entitlement token throws FormatException; a bad claims token
    /// InvalidClaimsTokenException.
    /// </summary>
    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract response)
    {
        // Tokens are parsed in the order received. A single malformed one throws and fails the
        // whole call, and a null list gives no tokens. The order is kept, so Tokens and
        // SiteEntitlements line up index by index.
        var tokens = (response.EntitlementTokens ?? new List<string>()).Select(ParseEntitlementToken).ToList();

        return new AuthorizationData
        {
            Tokens = tokens,
            SiteEntitlements = tokens.Select(token => token.SiteEntitlements).ToList(),
            ClaimsToken = string.IsNullOrEmpty(response.ClaimsToken) ? null : ParseClaimsToken(response.ClaimsToken),
            ClientSettings = response.ClientSettings,
            ProfileSettings = response.ProfileSettings,
            RingfenceRules = response.RingfenceRules,
            ProxyAutoConfigUrl = response.ProxyAutoConfigUrl,
            ProxyAutoConfigPersist = response.ProxyAutoConfigPersist,
            TrustedNetworkCheckDnsSuffix = response.TrustedNetworkCheckDnsSuffix,
            MessageOfTheDay = response.MessageOfTheDay,
            HelpUrl = response.HelpUrl,
            ClientUpdateUrl = response.ClientUpdateUrl,
            ForceClientUpdate = response.ForceClientUpdate
        };
    }

    private static EntitlementToken ParseEntitlementToken(string token)
    {
        var payload = ReadPart<EntitlementTokenPayload>(SplitJwt(token)[1]);
        // Without a site or an id, the token could be neither looked up by GetEntitlementToken nor
        // matched by UpdateTokenId.
        if (payload?.Site == null || string.IsNullOrEmpty(payload.TokenId))
        {
            throw new FormatException("The entitlement token has no site or no id.");
        }

        // The expiry is converted to local time here, while ParseClaimsToken keeps UTC. For
        // example, an "exp" of 0 gives DateTime.MaxValue, whatever the time zone.
        var tokenInfo = new TokenInfo(payload.TokenId,
            payload.Expiration == 0 ? DateTime.MaxValue : DateTimeOffset.FromUnixTimeSeconds(payload.Expiration).LocalDateTime,
            payload.AllocatedIpv4, payload.AllocatedIpv6);
        // A missing "entitlements" list becomes empty, so SiteEntitlements never carries a null
        // list.
        var siteEntitlements = new SiteEntitlements
        {
            SiteId = payload.Site.Id,
            SiteName = payload.Site.Name,
            Entitlements = payload.Entitlements ?? new List<EntitlementContract>()
        };

        return new EntitlementToken(token, payload.Site, tokenInfo, siteEntitlements);
    }

    /// <summary>
    /// Verifies an RS256 JWT against the PEM public key and reads its payload. A signature that
    /// does not verify, or another algorithm, throws CryptographicException; a malformed token
    /// FormatException.
    /// </summary>
    public static T ParseJwt<T>(string jwt, string publicKeyPem)
    {
        var parts = SplitJwt(jwt);
        var header = ReadPart<JwtHeader>(parts[0]);
        // The algorithm is checked before any key is used. A header saying "none", or any other
        // value, is refused instead of the signature check being skipped.
        if (header?.Algorithm != "RS256")
        {
            throw new CryptographicException($"The JWT algorithm '{header?.Algorithm}' is not RS256.");
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        // The signed input is the first two parts exactly as received, joined by a dot.
        // Re-encoding the decoded JSON instead could change the bytes and fail the check.
        var signedData = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        // RS256 means an RSA signature with PKCS#1 v1.5 padding over a SHA-256 hash, which is what
        // these arguments ask for.
        if (!rsa.VerifyData(signedData, DecodePart(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("The JWT signature does not verify with the key.");
        }

        // The payload is deserialized only after the signature has verified.
        return ReadPart<T>(parts[1]);
    }

    /// <summary>
    /// An unsigned JWT (alg "none") carrying the device claims; null for no token.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
    {
        if (deviceClaimsToken == null)
        {
            return null;
        }

        // Header and payload go through the same Serializer as ReadPart, so the token this writes
        // can be read back by this class.
        var header = Serializer.ToJson(new Dictionary<string, string> { ["alg"] = "none", ["typ"] = "JWT" });
        var payload = Serializer.ToJson(new DeviceClaimsPayload
        {
            Claims = deviceClaimsToken.Claims,
            IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });

        // The trailing dot leaves an empty third part. The token still splits into exactly three
        // parts and passes SplitJwt.
        return Base64Url.EncodeToString(Encoding.UTF8.GetBytes(header)) + "." +
               Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload)) + ".";
    }

    private static string[] SplitJwt(string jwt)
    {
        // A null jwt gives null parts, which fails the pattern below just like a wrong part count.
        // For example, "a.b" gives 2 parts and "a.b.c.d" gives 4, and both throw.
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 })
        {
            throw new FormatException("A JWT has three parts.");
        }

        return parts;
    }

    /// <summary>
    /// Base64Url takes input without padding; characters outside its alphabet throw
    /// FormatException.
    /// </summary>
    private static byte[] DecodePart(string part) => Base64Url.DecodeFromChars(part);

    /// <summary>
    /// JsonException is turned into FormatException, so callers only have to catch the one
    /// exception type for every malformed token.
    /// </summary>
    private static T ReadPart<T>(string part)
    {
        try
        {
            return Serializer.ToObject<T>(Encoding.UTF8.GetString(DecodePart(part)));
        }
        catch (JsonException e)
        {
            throw new FormatException(e.Message, e);
        }
    }
}
