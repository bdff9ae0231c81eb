/*
 * Keeps a paged view of a genre's top artists. The model's TopArtists list is mirrored into two
 * collections that are both capped by a running limit. _readyToLoadCoverArtists holds the first
 * artists in model order, whether or not they have a cover, and drives the cover validation
 * manager. TopArtists holds only artists that already have a cover. Model collection changes,
 * artist Cover changes and the genre's IsLoading flag all feed back into both lists and into
 * HasMoreItems. The limit starts at 30, grows by pages through AppendNextPage and resets when the
 * tab goes inactive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using SolraVio.Downloader.Logic.Covers;
using SolraVio.Downloader.Logic.Images;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Properties;
using SolraVio.Downloader.UI.ViewModels.Abstract;

namespace SolraVio.Downloader.UI.ViewModels {
    public class GenreViewModel : UiSyncedViewModel, ITabViewModel {
        #region Constructor

        public GenreViewModel(IApplicationContext applicationContext, Genre genre) : base(applicationContext.GlobalContext.MainDispatcher) {
            if (genre == null) {
                throw new ArgumentNullException("genre");
            }
            
            GenreModel = genre;
            Name = genre.Name;
            GenreModel.TopArtists.CollectionChanged += OnTopArtistCollectionChanged;
            GenreModel.PropertyChanged += OnGenrePropertyChanged;

            TopArtists = new ObservableCollection<Artist>();
            _readyToLoadCoverArtists = new ObservableCollection<Artist>();
            IImage defaulCover = ImageTools.Instance.CreateImageFromNative(Resources.ImgUnknownAlbumCover);
            _artistCoverValidationManager = new ArtistCoverValidationManager(defaulCover, 3);
            _artistCoverValidationManager.Artists = _readyToLoadCoverArtists;

            // The limit must be set before UpdateTopArtists, which caps both collections by it;
            // left at zero, the initial fill would show nothing.
            _currentItemsCountRestriction = DefaultItemsCount;
            UpdateTopArtists();
        }

        #endregion

        #region Properties

        public Genre GenreModel { get; private set; }

        public String Name { get; set; }

        public ObservableCollection<Artist> TopArtists { get; private set; }

        public Boolean HasMoreItems {
            get { return _hasMoreItems; }
            private set {
                if (_hasMoreItems == value) {
                    return;
                }

                _hasMoreItems = value;
                NotifyPropertyChanged("HasMoreItems");
            }
        }

        /// <summary>
        /// Toggling the tab enables or disables cover validation. Deactivating also drops the limit
        /// back to 30 and rebuilds both lists, so paging starts again from the first page.
        /// Activating keeps the current lists.
        /// </summary>
        public Boolean IsActive {
            get { return _isActive; }
            set {
                if (_isActive == value) {
                    return;
                }

                _isActive = value;
                _artistCoverValidationManager.IsEnabled = value;
                if (!_isActive) {
                    _currentItemsCountRestriction = DefaultItemsCount;
                    UpdateTopArtists();
                }
            }
        }

        #endregion

        /// <summary>
        /// Grows the limit by one page of at most 10 and pulls the next model artists into the
        /// lists. Example: with 45 model artists and a limit of 30, need is min(15, 10) = 10 and
        /// the limit becomes 40. With 35 artists it is 5. Once the limit reaches the model count,
        /// need is zero or negative and nothing changes.
        /// </summary>
        public void AppendNextPage() {
            Int32 needItemsCount = Math.Min(GenreModel.TopArtists.Count - _currentItemsCountRestriction, PageItemsCount);
            if (needItemsCount <= 0) {
                return;
            }
            _currentItemsCountRestriction += needItemsCount;
            // Artists already in the ready list are skipped, so each call takes the first
            // not-yet-listed artists in model order.
            IEnumerable<Artist> artists = GenreModel.TopArtists
                .Where(x => !_readyToLoadCoverArtists.Contains(x))
                .Take(needItemsCount);
            foreach (Artist artist in artists) {
                if (artist.Cover != null && !TopArtists.Contains(artist)) {
                    TopArtists.Add(artist);
                }
                _readyToLoadCoverArtists.Add(artist);
            }
            // This second pass fills any room left in TopArtists from the ready list. It picks up
            // artists whose covers arrived while the old limit was full and stops once the new
            // limit is reached.
            foreach (Artist artist in _readyToLoadCoverArtists) {
                if (TopArtists.Count >= _currentItemsCountRestriction) {
                    break;
                }
                if (artist.Cover != null && !TopArtists.Contains(artist)) {
                    TopArtists.Add(artist);
                }
            }

            UpdateHasMoreItems();
        }

        #region Private members

        private const Int32 DefaultItemsCount = 30;
        private const Int32 PageItemsCount = 10;
        private Int32 _currentItemsCountRestriction;

        private Boolean _isActive;
        private Boolean _hasMoreItems;

        private ObservableCollection<Artist> _readyToLoadCoverArtists;
        private readonly ArtistCoverValidationManager _artistCoverValidationManager;

        /// <summary>
        /// Rebuilds from the model in order. Covered artists go into TopArtists until it holds
        /// limit items, uncovered ones get a Cover subscription, and the first limit artists of any
        /// kind go into the ready list. Example: limit 30 and 50 artists, 20 without covers: the
        /// ready list gets artists 1 to 30, and TopArtists gets the first 30 covered ones.
        /// </summary>
        private void UpdateTopArtists() {
            TopArtists.Clear();
            _readyToLoadCoverArtists.Clear();
            foreach (Artist artist in GenreModel.TopArtists) {
                if (artist.Cover != null) {
                    if (TopArtists.Count < _currentItemsCountRestriction) {
                        TopArtists.Add(artist);
                    }
                } else {
                    artist.PropertyChanged += OnArtistPropertyChanged;
                }

                if (_readyToLoadCoverArtists.Count < _currentItemsCountRestriction) {
                    _readyToLoadCoverArtists.Add(artist);
                }
            }

            UpdateHasMoreItems();
        }

        /// <summary>
        /// On Add, only the new items are processed, using the same rules as UpdateTopArtists. On
        /// Remove, items leave both lists and lose their Cover subscription. Reset rebuilds
        /// everything, and Replace and Move are ignored.
        /// </summary>
        private void OnTopArtistCollectionChanged(Object sender, NotifyCollectionChangedEventArgs args) {
            if (args.Action == NotifyCollectionChangedAction.Add) {
                foreach (Artist artist in args.NewItems) {
                    if (artist.Cover != null) {
                        if (TopArtists.Count < _currentItemsCountRestriction) {
                            TopArtists.Add(artist);
                        }
                    } else {
                        artist.PropertyChanged += OnArtistPropertyChanged;
                    }
                    if (_readyToLoadCoverArtists.Count < _currentItemsCountRestriction) {
                        _readyToLoadCoverArtists.Add(artist);
                    }
                }
                UpdateHasMoreItems();
            } else if (args.Action == NotifyCollectionChangedAction.Remove) {
                foreach (Artist artist in args.OldItems) {
                    TopArtists.Remove(artist);
                    _readyToLoadCoverArtists.Remove(artist);
                    artist.PropertyChanged -= OnArtistPropertyChanged;
                }
                UpdateHasMoreItems();
            } else if (args.Action == NotifyCollectionChangedAction.Reset) {
                UpdateTopArtists();
            }
        }

        /// <summary>
        /// Only Cover is handled. Once an artist gains a cover, it is shown if there is room, and
        /// the handler unsubscribes. A cover that stays null keeps the subscription.
        /// </summary>
        private void OnArtistPropertyChanged(Object sender, PropertyChangedEventArgs args) {
            if (args.PropertyName == "Cover") {
                Artist artist = (Artist) sender;
                if (artist.Cover != null) {
                    if (TopArtists.Count < _currentItemsCountRestriction && !TopArtists.Contains(artist)) {
                        TopArtists.Add(artist);
                    }
                    artist.PropertyChanged -= OnArtistPropertyChanged;
                }

                UpdateHasMoreItems();
            }
        }

        private void OnGenrePropertyChanged(Object sender, PropertyChangedEventArgs args) {
            if (args.PropertyName == "IsLoading") {
                UpdateHasMoreItems();
            }
        }

        /// <summary>
        /// True while some model artists are not yet in the ready list or the genre is still
        /// loading. For example, 30 of 30 listed with IsLoading true still reports true.
        /// </summary>
        private void UpdateHasMoreItems() {
            HasMoreItems = _readyToLoadCoverArtists.Count < GenreModel.TopArtists.Count || GenreModel.IsLoading;
        }

        #endregion
    }
}
