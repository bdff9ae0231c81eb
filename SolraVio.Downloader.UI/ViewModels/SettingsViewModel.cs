/*
 * Presents the user's download, language and theme settings as bindable properties. Most getters
 * read straight from the shared IUserSettings, and setters write back to it before raising change
 * notification. Picking a language or a theme also applies it at once, through the translation
 * manager or the color theme manager. The constructor must resolve the settings object before it
 * calls InitializeLanguages, because selecting the initial language runs the CurrentLanguage
 * setter, and that setter writes the culture back to the settings. Two lazily created commands
 * open a folder picker for the save path and restart the application.
 */
namespace SolraVio.Downloader.UI.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;

    using MyDownloader.Core;

    using SolraVio.Downloader.UI.Tools;
    using ThemeDescription = SolraVio.Downloader.UI.Tools.ColorThemeManager.ThemeDescription;

    using Brushes = System.Windows.Media.Brushes;
    using SolraVio.Downloader.UI.Settings;
    using System.Windows.Forms;
    using SolraVio.Downloader.Logic;
    using System;
    using System.Globalization;
    using SolraVio.Downloader.UI.Contexts;

    class SettingsViewModel : UiSyncedViewModel
    {
        private DelegateCommand _browserDialogToSaveFolder;
        private DelegateCommand _restartApplication;
        private readonly IApplicationContext _applicationContext;
        /// <summary>
        /// Holds the last folder set through SaveToFolder. The setter compares against it, but the
        /// getter ignores it and reads the stored setting.
        /// </summary>
        string _saveToFolder = string.Empty;
        private readonly IUserSettings _userSettings;
        /// <summary>
        /// These three fields are written by their setters and then copied into the settings. No
        /// getter reads them.
        /// </summary>
        private bool _isSaveToFolder;
        private bool _isCreateDirectoryStructureForAlbum;
        private int _limitOfSpeedDownload;
        private LanguageDescription _currentLanguage;
        private ThemeDescription _currentTheme;
        private String _currentThemeName;

        public SettingsViewModel(IApplicationContext applicationContext)
            :base(applicationContext.GlobalContext.MainDispatcher)
        {
            if (applicationContext == null) throw new ArgumentNullException("applicationContext");

            _applicationContext = applicationContext;
            if (applicationContext.GlobalContext.UserSettings == null)
                throw new NullReferenceException("UserSettings");
            _userSettings = _applicationContext.GlobalContext.UserSettings;

            // Goes through the setter, which compares with the stored value. A stored false is
            // therefore overwritten with true, and the change saved, each time this view model is
            // built.
            IsCreateDirectoryStructureForAlbum = true;
            SupportedLanguages = new ObservableCollection<LanguageDescription>();
            // Fills SupportedLanguages and selects the initial language through the
            // CurrentLanguage setter.
            InitializeLanguages();

            Themes = new ObservableCollection<ThemeDescription>();
            // Replaces the empty collection made above with the one the theme manager exposes.
            InitializeThemes();
        }

        private void InitializeThemes()
        {
            ColorThemeManager pool = _applicationContext.GlobalContext.ColorThemeManager;

            Themes = pool.Themes;

            // A stored theme name that matches no theme falls back to "Raspberry". The fields are
            // set directly, so nothing is saved, applied or announced here.
            _currentTheme = Themes.FirstOrDefault(x => (x.Name == _userSettings.ColorTheme));

            if (_currentTheme == null)
            {
                _currentTheme = Themes.FirstOrDefault(x => x.Name == "Raspberry");
            }

            _currentThemeName = _currentTheme.Name;
        }

        public string SaveToFolder
        {
            get
            {
                return _userSettings.SaveToFolder;
            }
            set
            {
                // Compares with the folder last set through this property, not with the stored
                // one.
                if (_saveToFolder == value)
                    return;
                _saveToFolder = value;
                _userSettings.SaveToFolder = _saveToFolder;
                NotifyPropertyChanged("SaveToFolder");
            }
        }

        public bool IsSaveToFolderAutomatically
        {
            get
            {
                return _userSettings.IsSaveToFolderAutomatically;
            }
            set
            {
                // This flag and the two setters below compare against the stored setting, so the
                // backing field plays no part in the check.
                if (_userSettings.IsSaveToFolderAutomatically == value)
                    return;
                _isSaveToFolder = value;
                _userSettings.IsSaveToFolderAutomatically = _isSaveToFolder;
                NotifyPropertyChanged("IsSaveToFolderAutomatically");
            }
        }

        public bool IsCreateDirectoryStructureForAlbum
        {
            get
            {
                return _userSettings.IsCreateDirectoryStructureForAlbum;
            }
            set
            {
                if (_userSettings.IsCreateDirectoryStructureForAlbum == value)
                    return;
                _isCreateDirectoryStructureForAlbum = value;
                _userSettings.IsCreateDirectoryStructureForAlbum = _isCreateDirectoryStructureForAlbum;
                NotifyPropertyChanged("IsCreateDirectoryStructureForAlbum");
            }
        }

        public int LimitOfSpeedDownload
        {
            get
            {
                return _userSettings.LimitOfSpeedDownload;
            }
            set
            {
                // Compared with the stored limit, as the flags above are.
                if (_userSettings.LimitOfSpeedDownload == value)
                    return;
                _limitOfSpeedDownload = value;
                _userSettings.LimitOfSpeedDownload = _limitOfSpeedDownload;
                NotifyPropertyChanged("LimitOfSpeedDownload");
            }
        }

        public ObservableCollection<LanguageDescription> SupportedLanguages { get; private set; }

        public LanguageDescription CurrentLanguage
        {
            get
            {
                return _currentLanguage;
            }
            set
            {
                // Starting at null, a null value returns here and leaves the language unset. This
                // happens when InitializeLanguages finds neither the stored culture nor "en-US".
                if (_currentLanguage == value)
                    return;

                _currentLanguage = value;
                // The translation manager switches culture before the notification is raised, so
                // bound text is already translated when listeners react. The culture is saved
                // last.
                _applicationContext.GlobalContext.TranslationManager.CurrentLanguage = CultureInfo.GetCultureInfoByIetfLanguageTag(_currentLanguage.CultureName);
                NotifyPropertyChanged("CurrentLanguage");
                _userSettings.Culture = _currentLanguage.CultureName;
            }
        }

        public ObservableCollection<ThemeDescription> Themes { get; private set; }

        public string CurrentThemeName
        {
            get
            {
                return _currentThemeName;
            }
            set
            {
                // Only records the name in the settings and notifies. Applying the theme happens
                // in CurrentTheme.
                if (_currentThemeName == value)
                    return;
                _currentThemeName = value;
                _applicationContext.GlobalContext.UserSettings.ColorTheme = _currentThemeName;
                NotifyPropertyChanged("CurrentThemeName");
            }
        }

        public ThemeDescription CurrentTheme
        {
            get
            {
                return _currentTheme;
            }
            set
            {
                if (_currentTheme == value)
                    return;

                _currentTheme = value;
                // Goes through the CurrentThemeName setter, so the name is saved and
                // CurrentThemeName is announced before the manager switches the theme by that
                // name.
                CurrentThemeName = _currentTheme.Name;

                _applicationContext.GlobalContext.ColorThemeManager.ChangeTheme(CurrentTheme.Name);
                NotifyPropertyChanged("CurrentTheme");
            }
        }

        public string ProgramVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public ICommand BrowserDialogToSaveFolder
        {
            get
            {
                // Each command is created on first access and reused after that.
                if (_browserDialogToSaveFolder == null)
                    _browserDialogToSaveFolder = new DelegateCommand(BrowserDialogToSaveFolderCommandExecute);
                return _browserDialogToSaveFolder;
            }
        }

        public ICommand RestartApplication
        {
            get
            {
                if (_restartApplication == null)
                    _restartApplication = new DelegateCommand(RestartApplicationCommandExecute);
                return _restartApplication;
            }
        }

        void BrowserDialogToSaveFolderCommandExecute()
        {
            var dlg = new FolderBrowserDialog() {
                SelectedPath = _userSettings.SaveToFolder,
                ShowNewFolderButton = true,
                Description = (string)_applicationContext.GlobalContext.TranslationManager.Translate("wndSavePathCaption") 
            };
            // On OK the path goes through the SaveToFolder setter, which saves it. On any other
            // result only the dialog's own path is reset, and the settings stay as they were.
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                SaveToFolder = dlg.SelectedPath;
            }
            else
            {
                dlg.SelectedPath = _userSettings.SaveToFolder;
            }
        }
        
        void RestartApplicationCommandExecute()
        {
            // Takes just the file-name part of the entry assembly's CodeBase URI, starts it as a
            // new process, and then shuts down the running application.
            var exePath = Path.GetFileName(Assembly.GetEntryAssembly().GetName().CodeBase);
            if (exePath != null) Process.Start(exePath);

            System.Windows.Application.Current.Shutdown();
        }

        void InitializeLanguages()
        {
            SupportedLanguages = LanguageDescription.InitializeLanguages();
            // Prefers the stored culture, then "en-US". If neither is listed the result is null.
            var selectedLanguage = SupportedLanguages.FirstOrDefault(lang => (lang.CultureName == _userSettings.Culture));
            if (selectedLanguage == null)
                selectedLanguage = SupportedLanguages.FirstOrDefault(lang => lang.CultureName == "en-US");

            CurrentLanguage = selectedLanguage;
        }
    }
}
