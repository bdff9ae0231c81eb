/*
 * Exposes a SettingsViewModel for a save-settings view. The constructor builds it from the same
 * application context, and replacing it raises a change notification.
 */
using SolraVio.Downloader.UI.Contexts;

namespace SolraVio.Downloader.UI.ViewModels {
    class SaveSettingsViewModel :UiSyncedViewModel {
        private SettingsViewModel _settingsViewModel;

        public SaveSettingsViewModel(IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher) {
            _settingsViewModel = new SettingsViewModel(applicationContext);
        }

        public SettingsViewModel SettingsViewModel {
            get {
                return _settingsViewModel;
            }
            set {
                if (_settingsViewModel == value) return;
                _settingsViewModel = value;
                NotifyPropertyChanged("SettingsViewModel");
            }
        }
    }
}
