using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Names of the stored on-boarding cookies. A key starts with a prefix made from the CA, so the
/// cookies of a collective can be moved when its CA changes.
/// </summary>
public static class ControllerOnBoarding
{
    /// <summary>
    /// Null without a CA certificate.
    /// </summary>
    public static string GetOnBoardingPrefix(string caCertificate)
    {
        return string.IsNullOrEmpty(caCertificate) ? null : $"onboarding:{caCertificate.GetSha256ThumbprintLower()}:";
    }

    /// <summary>
    /// Null when the provider does not know the user yet.
    /// </summary>
    public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo)
    {
        var username = provider switch
        {
            CredentialProvider credentialProvider => credentialProvider.Credentials?.Username,
            SamlProvider samlProvider => samlProvider.Username,
            CertificateProvider certificateProvider => certificateProvider.SecureCertificate?.Certificate.Subject,
            _ => null
        };
        return DistinguishedOnBoardingCookieKey(caCertificate, username, deviceInfo);
    }

    /// <summary>
    /// Null without a CA certificate or a username.
    /// </summary>
    public static string DistinguishedOnBoardingCookieKey(string caCertificate, string username, DeviceInfo deviceInfo)
    {
        var prefix = GetOnBoardingPrefix(caCertificate);
        if (prefix == null || string.IsNullOrEmpty(username))
        {
            return null;
        }

        return $"{prefix}{username.ToLowerInvariant()}@{deviceInfo?.DeviceId}";
    }
}
