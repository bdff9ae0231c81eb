/*
 * Creates the application-wide services: registry-backed user and system settings, a dispatcher
 * bound to the creating thread, the shared translation manager with its resource provider, and a
 * colour theme manager. It must be built on the UI thread, because Dispatcher.CurrentDispatcher
 * captures the dispatcher of whichever thread runs the constructor.
 */
using System.Windows.Threading;
using SolraVio.Downloader.UI.LanguageManager;
using SolraVio.Downloader.UI.Properties;
using SolraVio.Downloader.UI.Settings;
using SolraVio.Downloader.UI.Tools;

namespace SolraVio.Downloader.UI.Contexts.Default
{
    internal class DefaultGlobalContext : IGlobalContext
    {
        #region Constants
        /// <summary>
        /// Registry key paths handed to the settings classes; the system settings also receive the
        /// third key as a second argument.
        /// </summary>
        const string RegistryPathUserSettings = @"SOFTWARE\Dravoto\DravotoYoutubeToMP3Boom\UserSettings";
        const string RegistryPathSystemSettings ="SOFTWARE\\Dravoto\\DravotoYoutubeToMP3Boom\\SystemSettings";
        const string RegistryPathSystemSettingsLicense = "SOFTWARE\\Classes\\CLSID\\{130F8154-E804-4BD5-A07B-35BE69039715}";
        #endregion

        #region Constructors
        public DefaultGlobalContext()
        {
            InitializeContext();
        }
        #endregion

        #region Implementation of IGlobalContext
        public IUserSettings UserSettings { get; private set; }
        public ISystemSettings SystemSettings { get; private set; }

        public IDispatcher MainDispatcher { get; private set; }
        public TranslationManager TranslationManager { get; private set; }
        public ColorThemeManager ColorThemeManager { get; private set; }

        #endregion

        #region Methods
        private void InitializeContext()
        {
            UserSettings = new UserSettings(RegistryPathUserSettings);
            SystemSettings = new SystemSettings(RegistryPathSystemSettings, RegistryPathSystemSettingsLicense);

            MainDispatcher = new UiDispatcher(Dispatcher.CurrentDispatcher);

            // The provider is set on the shared singleton before the property captures it, so
            // every other user of TranslationManager.Instance sees the same provider.
            TranslationManager.Instance.TranslationProvider = new ResxTranslationProvider(SolraVio_Downloader_UI.ResourceManager);
            TranslationManager = TranslationManager.Instance;

            ColorThemeManager = new ColorThemeManager();
        }
        #endregion
    }
}
