using System.Collections.Generic;
using System.Globalization;

namespace Shared.Client.Resources
{
    /// <summary>
    /// Looks up the user-facing text for a message key in the language the UI set. English is the
    /// only language shipped, so every locale reads the English text; an unknown key reads as itself.
    /// </summary>
    public static class I18NHelper
    {
        private static readonly Dictionary<string, string> English = new()
        {
            ["Warning.SignOutAfterIdle"] = "You have been signed out after a period of inactivity."
        };

        public static CultureInfo Language { get; private set; } = CultureInfo.GetCultureInfo("en");

        public static void SetLanguageFromLocale(string locale)
        {
            try
            {
                Language = CultureInfo.GetCultureInfo(locale);
            }
            catch (CultureNotFoundException)
            {
                Debug.Log.Warn($"Unknown locale '{locale}'; keeping '{Language.Name}'.");
            }
        }

        public static string Localize(string key)
        {
            return English.TryGetValue(key, out var text) ? text : key;
        }
    }
}
