/*
 * Bundles the search and history view models that the navigation bar binds to. Both start as the
 * constructor arguments. Each setter ignores the current reference and otherwise raises a change
 * notification, so bindings pick up the replacement.
 */
using SolraVio.Downloader.Logic;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.UI.ViewModels {
    public class NavigationBarViewModel : UiSyncedViewModel {
        private SearchViewModel _searchHistoryNavigationViewModel;
        private HistoryViewModel _historyViewModel;

        /// <summary>
        /// No null checks are made; the arguments are stored as given.
        /// </summary>
        public NavigationBarViewModel(IApplicationContext applicationContext, SearchViewModel searchHistoryNavigationViewModel, HistoryViewModel historyViewModel)
            : base(applicationContext.GlobalContext.MainDispatcher) {
            
            _searchHistoryNavigationViewModel = searchHistoryNavigationViewModel;
            _historyViewModel = historyViewModel;
        }

        public SearchViewModel SearchHistoryNavigationViewModel {
            get {
                return _searchHistoryNavigationViewModel;

            }
            set {
                // The comparison is by reference, so assigning the current instance again raises
                // no notification.
                if (value == _searchHistoryNavigationViewModel) return;
                _searchHistoryNavigationViewModel = value;
                NotifyPropertyChanged("SearchHistoryNavigationViewModel");
            }
        }

        public HistoryViewModel HistoryViewModel {
            get {
                return _historyViewModel;
            }
            set {
                if (value == _historyViewModel) return;
                _historyViewModel = value;
                NotifyPropertyChanged("HistoryViewModel");
            }
        }

    }
}
