/*
 * Turns a SearchResult's album list into AlbumViewModels and keeps the two in step. Every album
 * view model shares one highlight-word collection and reports its selected track here, where the
 * selection is kept exclusive across albums. Later additions to and removals from the result's
 * Albums collection are mirrored through the main dispatcher. The search context's cover validator
 * is given this result and enabled until the application-closing message disables it.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using SolraVio.Downloader.Logic;
using SolraVio.Downloader.Logic.Covers;
using SolraVio.Downloader.Logic.Enums;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.SCollector.GoogleAnalytics;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Tools;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.UI.ViewModels {
    public class SearchResultViewModel : UiSyncedViewModel {
        private ObservableCollection<AlbumViewModel> _albumViewModels;
        private ObservableCollection<String> _wordsToHighlight;
        private IApplicationContext _applicationContext;
        private IDispatcher _globalDispatcher;
        private SearchResult _searchResult;
        private readonly IHistoryViewModel _historyViewModel;
        private readonly IBoomAnalyticsSender _analyticsSender;
        private TrackViewModel _selectedTrack;
        private Boolean _isHistorySearch;
        private readonly IAlbumCoverValidator _coverValidator;
        private Boolean _canContinueSearch;
        private Boolean _isNeedContinueSearching;

        /// <summary>
        /// Throws when the context, its main dispatcher, the search result or its Albums list is
        /// null. A null highlight list is replaced by an empty one.
        /// </summary>
        public SearchResultViewModel(IApplicationContext applicationContext, SearchResult searchResult, ObservableCollection<String> wordsToHighlight, IHistoryViewModel historyViewModel, IBoomAnalyticsSender analyticsSender, Boolean isHistorySearch = false) : base(applicationContext.GlobalContext.MainDispatcher) {
            if (applicationContext == null) {
                throw new ArgumentNullException("applicationContext");
            }
            _applicationContext = applicationContext;

            if (_applicationContext.GlobalContext.MainDispatcher == null) {
                throw new NullReferenceException("GlobalContext.MainDispatcher");
            }
            _globalDispatcher = _applicationContext.GlobalContext.MainDispatcher;

            if (searchResult == null) {
                throw new ArgumentNullException("searchResult");
            }
            _searchResult = searchResult;

            _historyViewModel = historyViewModel;
            _analyticsSender = analyticsSender;


            if (_searchResult.Albums == null) {
                throw new NullReferenceException("searchResult.Albums is null");
            }

            // One collection is shared by every album view model, including later ones, so
            // changing its contents reaches all of them.
            _wordsToHighlight = wordsToHighlight ?? new ObservableCollection<String>();

            _albumViewModels = new ObservableCollection<AlbumViewModel>();
            foreach (Album album in _searchResult.Albums) {
                // Albums present at construction are wrapped with the history flag false, and
                // _isHistorySearch is assigned only below. Albums added later get the stored flag.
                AlbumViewModel albumViewModel = new AlbumViewModel(applicationContext, album, _historyViewModel, _analyticsSender, false);
                albumViewModel.WordsToHighlight = _wordsToHighlight;
                albumViewModel.PropertyChanged += OnAlbumViewModelPropertyChanged;
                Albums.Add(albumViewModel);
            }

            _isHistorySearch = isHistorySearch;
            // The subscription comes after the initial loop, so albums already present are not
            // wrapped a second time by the Add handler.
            _searchResult.Albums.CollectionChanged += OnAlbumsCollectionChanged;

            _coverValidator = _applicationContext.SearchContext.CoverValidator;
            // The validator is taken from the shared search context and pointed at this result
            // before being enabled.
            _coverValidator.SearchResult = _searchResult;
            _coverValidator.IsEnabled = true;

            // Cover validation is disabled when the application-closing message is broadcast.
            Mediator<ApplicationGlobalMessage>.Instance.Register(StopCoverValidation, ApplicationGlobalMessage.ApplicationClosing);

            // Starts false; only an album added after construction to a non-history search sets it
            // true.
            CanContinueSearch = false;
        }

        public ObservableCollection<AlbumViewModel> Albums {
            get {
                return _albumViewModels;
            }
            set {
                if (_albumViewModels == value) {
                    return;
                }
                _albumViewModels = value;
                NotifyPropertyChanged("Albums");
            }
        }


        public Boolean CanContinueSearch {
            get {
                return _canContinueSearch;
            }
            set {
                if (_canContinueSearch == value) {
                    return;
                }
                _canContinueSearch = value;
                NotifyPropertyChanged("CanContinueSearch");
            }
        }

        public Boolean IsNeedContinueSearching {
            get {
                return _isNeedContinueSearching;
            }
            set {
                if (_isNeedContinueSearching == value) {
                    return;
                }
                _isNeedContinueSearching = value;
                NotifyPropertyChanged("IsNeedContinueSearching");
            }
        }

        public TrackViewModel SelectedTrack {
            get {
                return _selectedTrack;
            }
            set {
                if (_selectedTrack == value) {
                    return;
                }
                _selectedTrack = value;
                NotifyPropertyChanged("SelectedTrack");
            }
        }

        /// <summary>
        /// A null sender is ignored. Add inserts view models at consecutive positions from
        /// NewStartingIndex, keeping model order; for example, two albums added at index 4 land at
        /// 4 and 5. Remove finds each view model by its AlbumModel, skips albums that have none,
        /// and unsubscribes before removing. Other actions, including Reset, are ignored.
        /// </summary>
        private void OnAlbumsCollectionChanged(Object sender, NotifyCollectionChangedEventArgs e) {
            if (sender == null) {
                return;
            }
            switch (e.Action) {
                case NotifyCollectionChangedAction.Add:
                    // Если элементы добавлены
                    int index = e.NewStartingIndex;
                    foreach (Album a in e.NewItems) {
                        AlbumViewModel albumViewModel = new AlbumViewModel(_applicationContext, a, _historyViewModel, _analyticsSender, _isHistorySearch);
                        // Подписываем добавленный элемент на событие
                        albumViewModel.WordsToHighlight = _wordsToHighlight;
                        albumViewModel.PropertyChanged += OnAlbumViewModelPropertyChanged;
                        // Вставляем добавленный элемент в в observed collection
                        Albums.SyncInsert(_globalDispatcher, index++, albumViewModel);
                        if (Albums.Count >= 0 && !_isHistorySearch)
                        {
                            CanContinueSearch = true;
                        }

                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Если элементы удалены
                    foreach (Album a in e.OldItems) {
                        var albumViewModel = Albums.FirstOrDefault(aFirst => aFirst.AlbumModel == a);
                        if (albumViewModel == null) continue;
                        albumViewModel.PropertyChanged -= OnAlbumViewModelPropertyChanged;
                        // Удаляем из observed collection
                        Albums.SyncRemove(_globalDispatcher, albumViewModel);

                    }
                    break;
            }
        }

        /// <summary>
        /// Keeps one selected track across all albums. A non-null selection is adopted here, and
        /// every other album's SelectedTrack is set to null. If those clears raise SelectedTrack
        /// again, they return at the null check, so the loop does not re-enter.
        /// </summary>
        private void OnAlbumViewModelPropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName == "SelectedTrack") {
                var albumViewModel = sender as AlbumViewModel;
                if (albumViewModel == null || albumViewModel.SelectedTrack == null) {
                    return;
                }
                //Need to clear other albums selected_ Track;
                SelectedTrack = (sender as AlbumViewModel).SelectedTrack;
              
                foreach (AlbumViewModel album in Albums) {
                    if (album.SelectedTrack == SelectedTrack) {
                        continue;
                    }
                    album.SelectedTrack = null;
                }
            }
        }


        /// <summary>
        /// The message argument is not used.
        /// </summary>
        private void StopCoverValidation(Object obj) {
            _coverValidator.IsEnabled = false;
        }

    }

}
