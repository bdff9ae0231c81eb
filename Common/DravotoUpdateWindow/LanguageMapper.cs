using System.Globalization;

namespace Common.DravotoUpdateWindow
{
    /// <summary>
    /// Maps a culture to the language of the online installer.
    /// </summary>
    public static class LanguageMapper
    {
        /// <summary>
        /// The two-letter language of the culture; English for the invariant culture.
        /// </summary>
        public static string ResolveLanguage(CultureInfo culture)
        {
            return culture.Equals(CultureInfo.InvariantCulture) ? "en" : culture.TwoLetterISOLanguageName;
        }
    }
}
