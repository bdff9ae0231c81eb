/*
 * Application-wide services: settings, the UI dispatcher, and the translation and colour theme
 * managers, which other contexts read through the application context.
 */
using SolraVio.Downloader.Logic.Images;
using SolraVio.Downloader.UI.LanguageManager;
using SolraVio.Downloader.UI.Settings;
using SolraVio.Downloader.UI.Tools;

namespace SolraVio.Downloader.UI.Contexts
{
    public interface IGlobalContext
    {
        IUserSettings UserSettings { get; }
        ISystemSettings SystemSettings { get; }

        IDispatcher MainDispatcher { get; }
        TranslationManager TranslationManager { get; }
        ColorThemeManager ColorThemeManager { get; }
    }
}
