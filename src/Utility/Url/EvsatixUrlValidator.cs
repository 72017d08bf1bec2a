using Shared.Debug;
using System;
using System.Text.RegularExpressions;
using System.Linq;

namespace Shared.Utility.Url
{
    /// <summary>
    /// This class is used to validate a URL string.
    /// </summary>
    /// <remarks>
    /// The URL must comply with the following rules:
    /// 1. The URL can't contain any control characters
    /// 2. The URL must be absolute and can't be an evsatix://saml URL
    /// 3. The URL segments may only contain unreserved characters,
    ///    e.g evsatix://path/*segment1/*segment2/
    /// 4. The URL query can't contain quote, backslash or angle bracket characters
    /// 5. The URL can't contain any fragment
    /// 6. The URL can't contain any user info</remarks>
    public static class EvsatixUrlValidator
    {
        /// <summary>
        /// This regex is used to validate the URL segments.
        /// </summary>
        /// <remarks>URL segment is the part of the URL that is between the slashes
        /// </remarks>
        private static readonly Regex SafeToken = new($"^[A-Za-z0-9._~=-]{{1,{MaxUrlLength}}}$", RegexOptions.Compiled);
        private const int MaxUrlLength = 2048;
        private const int MaxPayloadLength = 2048;
        public static bool IsSafeUrl(Uri uri)
        {
            return uri is not null && IsSafeUrl(uri.ToString());
        }

        public static bool IsSafeUrl(string url)
        {
            try
            {
                return IsSafeUrlBase(url);
            }
            catch
            {
                Log.Warn("Rejected unsafe evsatix url payload");
                return false;
            }
        }

        private static bool IsSafeUrlBase(string input)
        {
            if (string.IsNullOrWhiteSpace(input) || input.Length > MaxUrlLength)
                return false;

            // Control characters are checked on the raw string, before Uri parsing could normalise
            // or escape them.
            if (input.Any(char.IsControl))
                return false;

            if (!Uri.TryCreate(input, UriKind.Absolute, out var uri))
                return false;

            if (uri.Scheme.Equals("evsatix", StringComparison.OrdinalIgnoreCase) &&
                uri.Host.Equals("saml", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(uri.UserInfo))
                return false;

            if (!string.IsNullOrEmpty(uri.Fragment))
                return false;

            foreach (var raw in uri.Segments)
            {
                // Segments are checked after unescaping, so an encoded slash or a disallowed
                // character is still caught.
                var seg = Uri.UnescapeDataString(raw);

                if (seg == "/")
                {
                    continue;
                }

                var separatorIndex = seg.IndexOf('/');
                if (separatorIndex >= 0)
                {
                    // After unescaping, the only '/' allowed is one trailing slash. An encoded
                    // "%2F" inside a segment is rejected.
                    if (separatorIndex != seg.Length - 1 || seg.LastIndexOf('/') != separatorIndex)
                    {
                        return false;
                    }
                }

                var trimmed = seg.Trim('/');
                if (trimmed.Length == 0)
                    continue;

                if (!SafeToken.IsMatch(trimmed))
                    return false;
            }

            if (string.IsNullOrEmpty(uri.Query))
                return true;

            // The query is unescaped first, so percent-encoded quotes and brackets are also
            // rejected.
            var q = Uri.UnescapeDataString(uri.Query);

            var bad = q.IndexOfAny(new[] { '\'', '"', '\\', '<', '>' });

            return bad < 0;
        }

    }
}
