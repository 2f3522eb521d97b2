using System.Collections.Generic;
using System.Linq;
using Ambermoon.Data;

namespace Ambermoon.Mod
{
    /// <summary>
    /// Helper for the language dependent texts of mod files.
    /// </summary>
    public static class ModText
    {
        /// <summary>
        /// Picks the text for the given language from a language split text with a fallback to English
        /// and then to any available text.
        /// </summary>
        public static string Get(IReadOnlyDictionary<string, string> texts, GameLanguage language)
        {
            // The lookup order is: the requested language, then English, then the first available
            // text. An empty dictionary gives the empty string.
            if (texts.TryGetValue(LanguageKey(language), out var text))
                return text;
            if (texts.TryGetValue("en", out text))
                return text;

            return texts.Values.FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Languages without a key of their own map to "en".
        /// </summary>
        public static string LanguageKey(GameLanguage language) => language switch
        {
            GameLanguage.German => "de",
            GameLanguage.French => "fr",
            GameLanguage.Polish => "pl",
            GameLanguage.Czech => "cz",
            _ => "en"
        };
    }
}
