using System.Globalization;
using System.Threading;

namespace SolraVio.Downloader.UI.LanguageManager
{
    /// <summary>
    /// Translates the program's texts into the current language through its translation provider.
    /// </summary>
    public class TranslationManager
    {
        #region Fields

        private static readonly TranslationManager _instance = new TranslationManager();

        #endregion

        #region Properties

        /// <summary>
        /// The one manager of the program.
        /// </summary>
        public static TranslationManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Where the texts come from.
        /// </summary>
        public ITranslationProvider TranslationProvider { get; set; }

        /// <summary>
        /// The language of the texts: the UI culture of the calling thread, so set it on the GUI
        /// thread.
        /// </summary>
        public CultureInfo CurrentLanguage
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
            set { Thread.CurrentThread.CurrentUICulture = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The text of the key in the current language; the key itself when there is no provider or
        /// the provider has no text for it.
        /// </summary>
        public object Translate(string key)
        {
            if (TranslationProvider != null)
            {
                object translatedValue = TranslationProvider.Translate(key);
                if (translatedValue != null)
                {
                    return translatedValue;
                }
            }

            return key;
        }

        #endregion
    }
}
