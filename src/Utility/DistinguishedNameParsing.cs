/*
 * Splits an LDAP-style distinguished name into key/value pairs by scanning for '=' and ','. GetCns
 * keeps only the values of CN keys, in their original order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Utility
{
    public static class DistinguishedNameParsing
    {
        // split the list of CNs from a distinguished name.
        // note that this is not complete, but should be sufficient for
        // handling our purposes
        public static List<string> GetCns(string dn)
        {
            return ParseDistinguishedName(dn)
                .Where(pair => pair.Key == "CN")
                .Select(pair => pair.Value)
                .ToList();
        }

        public static List<KeyValuePair<string,string>> ParseDistinguishedName(string input)
        {
            var result = new List<KeyValuePair<string, string>>();

            if (string.IsNullOrEmpty(input))
            {
                return result;
            }
            var position = 0;
            var key = "";
            var tokenStart = 0;
            while (position < input.Length)
            {
                var currentChar = input[position++];
                switch (currentChar)
                {
                    // A backslash skips the next character, so an escaped ',' or '=' stays inside
                    // the value; the backslash itself is kept in the returned text.
                    case '\\':
                        position++; // escaped chars, don't bother verifying
                        break;
                    // The key is the text since the last separator, e.g. in "CN=a, OU=b" the
                    // second '=' yields " OU" with its leading space.
                    case '=':
                        var keyLength = position - tokenStart - 1;
                        key = input.Substring(tokenStart, keyLength);
                        tokenStart = position;
                        break;
                    case ',':
                        var valueLength = position - tokenStart - 1;
                        var value = input.Substring(tokenStart, valueLength);
                        result.Add(new KeyValuePair<string, string>(key, value));
                        tokenStart = position;
                        break;
                    default:
                        break;
                }
            }
            // Whatever follows the last separator becomes the final value, so an input without any
            // '=' becomes one pair with an empty key.
            var rest = input.Substring(tokenStart);
            result.Add(new KeyValuePair<string, string>(key, rest));
            return result;
        }
    }
}
