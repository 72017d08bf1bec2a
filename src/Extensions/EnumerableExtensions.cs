using System.Collections.Generic;
using System.Linq;

namespace Shared.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// "[a, b, c]"; a null list gives "[]".
        /// </summary>
        public static string ToArrayString<T>(this IEnumerable<T> items)
        {
            return "[" + string.Join(", ", items ?? Enumerable.Empty<T>()) + "]";
        }

        /// <summary>
        /// "['a', 'b']"; a null list gives "[]".
        /// </summary>
        public static string ToQuotedArrayString(this IEnumerable<string> items)
        {
            return (items ?? Enumerable.Empty<string>()).Select(item => $"'{item}'").ToArrayString();
        }

        /// <summary>
        /// True when one of the DNS suffixes is the trusted suffix or ends with "." and it,
        /// compared without case. A null or empty trusted suffix matches nothing.
        /// </summary>
        public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string trustedDnsSuffix, bool logWhatYouFind)
        {
            if (string.IsNullOrEmpty(trustedDnsSuffix))
            {
                return false;
            }
            var trusted = trustedDnsSuffix.Trim('.');
            foreach (var suffix in dnsSuffixes ?? Enumerable.Empty<string>())
            {
                var candidate = suffix?.Trim('.') ?? "";
                if (candidate.Equals(trusted, System.StringComparison.OrdinalIgnoreCase) ||
                    candidate.EndsWith("." + trusted, System.StringComparison.OrdinalIgnoreCase))
                {
                    if (logWhatYouFind)
                    {
                        Debug.Log.Info($"Found DNS suffix '{suffix}' matching the trusted suffix '{trustedDnsSuffix}'.");
                    }
                    return true;
                }
            }
            if (logWhatYouFind)
            {
                Debug.Log.Info($"No DNS suffix of {dnsSuffixes.ToQuotedArrayString()} matches the trusted suffix '{trustedDnsSuffix}'.");
            }
            return false;
        }
    
        /// <summary>
        /// A new list with the item added, unless it is already there (compared without case).
        /// </summary>
        public static IReadOnlyList<string> AddIfNotPresent(this IReadOnlyList<string> items, string item)
        {
            var list = (items ?? new List<string>()).ToList();
            if (!list.Contains(item, System.StringComparer.OrdinalIgnoreCase))
            {
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// A new list without the item (compared without case).
        /// </summary>
        public static IReadOnlyList<string> RemoveIfPresent(this IReadOnlyList<string> items, string item)
        {
            return (items ?? new List<string>()).Where(existing => !string.Equals(existing, item, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
