using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Shared.Client.Resources;
using Shared.Utility.Url;

namespace Shared.Client.Url;

/// <summary>
/// What a profile URL carries besides the controller address.
/// </summary>
public class UrlConfigContract
{
    public string IdentityProviderName { get; init; }
    public string CaFingerprint { get; init; }
    public string NextCaFingerprint { get; init; }
    public string ProfileName { get; init; }
    public string Spa { get; init; }
}

/// <summary>
/// Reads profile URLs. A profile URL is either
/// "evsatix://profile?url=&lt;escaped https controller URL&gt;&amp;idp=...&amp;fingerprint=..." or the https controller
/// URL itself with the same query parameters: idp (identity provider name, required), fingerprint
/// (the CA's lower-case SHA-256 hex), nextFingerprint, name (profile name) and spa (SPA mode).
/// </summary>
public static class UrlFormatter
{
    private const string ProfileScheme = "evsatix";

    /// <summary>
    /// Returns the controller URL (scheme, host, port and path; no query). Throws UrlException
    /// when the URL is unsafe or incomplete, or when its collective's profiles are controlled by
    /// an administrator.
    /// </summary>
    public static Uri ValidateControllerUrl(string url, IEnumerable<string> profilesControlledByAdminCollectives, out UrlConfigContract urlConfigContract)
    {
        urlConfigContract = null;
        if (!EvsatixUrlValidator.IsSafeUrl(url))
        {
            throw new UrlException($"Profile URL '{url}' is not a valid URL.", DisplayMessages.InvalidControllerUrl);
        }

        var profileUrl = new Uri(url);
        var query = HttpUtility.ParseQueryString(profileUrl.Query);
        var controllerText = profileUrl.Scheme.Equals(ProfileScheme, StringComparison.OrdinalIgnoreCase)
            ? query["url"]
            : profileUrl.GetLeftPart(UriPartial.Path);

        if (!Uri.TryCreate(controllerText, UriKind.Absolute, out var controllerUrl) || controllerUrl.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrEmpty(controllerUrl.Host))
        {
            throw new UrlException($"Profile URL '{url}' does not name an https controller.", DisplayMessages.InvalidControllerUrl);
        }

        var identityProviderName = query["idp"];
        if (string.IsNullOrEmpty(identityProviderName))
        {
            throw new UrlException($"Profile URL '{url}' names no identity provider.", DisplayMessages.InvalidControllerUrl);
        }

        var caFingerprint = ReadFingerprint(query["fingerprint"], url);
        if (caFingerprint != null && profilesControlledByAdminCollectives?.Contains(caFingerprint, StringComparer.OrdinalIgnoreCase) == true)
        {
            throw new UrlException($"The profiles of the collective of '{controllerUrl.Host}' are controlled by its administrator.",
                DisplayMessages.ProfilesControlledByAdmin);
        }

        urlConfigContract = new UrlConfigContract
        {
            IdentityProviderName = identityProviderName,
            CaFingerprint = caFingerprint,
            NextCaFingerprint = ReadFingerprint(query["nextFingerprint"], url),
            ProfileName = string.IsNullOrEmpty(query["name"]) ? null : query["name"],
            Spa = string.IsNullOrEmpty(query["spa"]) ? null : query["spa"]
        };

        return new Uri(controllerUrl.GetLeftPart(UriPartial.Path));
    }

    private static string ReadFingerprint(string fingerprint, string url)
    {
        if (string.IsNullOrEmpty(fingerprint))
        {
            return null;
        }

        if (fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit))
        {
            throw new UrlException($"Profile URL '{url}' has a CA fingerprint that is not a SHA-256 hex value.", DisplayMessages.InvalidControllerUrl);
        }

        return fingerprint.ToLowerInvariant();
    }
}
