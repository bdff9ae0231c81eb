using System;
using System.Collections.ObjectModel;

namespace SolraVio.Downloader.UI.Settings
{
    /// <summary>
    /// A language the user can choose, named by its culture.
    /// </summary>
    public class LanguageDescription
    {
        #region Constructors

        /// <summary>
        /// The language of the named culture.
        /// </summary>
        public LanguageDescription(string cultureName)
        {
            CultureName = cultureName;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The culture name, e.g. "en-US".
        /// </summary>
        public string CultureName { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// The supported languages, in the order of SupportedCulture, each named by the culture name
        /// in its [Description]. Unknown names no culture and is left out.
        /// </summary>
        public static ObservableCollection<LanguageDescription> InitializeLanguages()
        {
            var languages = new ObservableCollection<LanguageDescription>();
            foreach (SupportedCulture supportedCulture in Enum.GetValues(typeof(SupportedCulture)))
            {
                if (supportedCulture != SupportedCulture.Unknown)
                {
                    languages.Add(new LanguageDescription(supportedCulture.GetDescription()));
                }
            }

            return languages;
        }

        #endregion
    }
}
