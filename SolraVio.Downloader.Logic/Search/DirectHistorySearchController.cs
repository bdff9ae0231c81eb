/*
 * Mirrors the tracks in history storage into a SearchResult without running a search. Initialize
 * copies the storage's current tracks, prepends each of them to the result on a background task,
 * and subscribes to the storage's track collection. After that, tracks added to storage are also
 * prepended. IsInitializing and Isinitialized report progress through PropertyChanged, which can
 * be raised from the background task.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using SolraVio.Downloader.Logic.History;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.Search
{
    /// <summary>
    ///     Controller for direct processing of history storage, like bypassing the search process
    /// </summary>
    public class DirectHistorySearchController : INotifyPropertyChanged
    {
        /// <summary>
        /// Source of the tracks; its Tracks collection is snapshotted and then observed.
        /// </summary>
        private readonly IHistoryStorage _historyStorage;
        /// <summary>
        /// Target of every prepend, replaced by each Initialize call, including those made from the
        /// collection handler.
        /// </summary>
        private SearchResult _currentSearchResult;
        private bool _isinItialized;
        private bool _isInitializing;

        public DirectHistorySearchController(IHistoryStorage historyStorage)
        {
            // The storage is required, because Initialize reads and subscribes to its Tracks at
            // once.
            if (historyStorage == null)
            {
                throw new ArgumentNullException("historyStorage");
            }

            _historyStorage = historyStorage;
        }

        /// <summary>
        /// PropertyChanged fires only on an actual change; the same guard applies to
        /// IsInitializing.
        /// </summary>
        public bool Isinitialized
        {
            get
            {
                return _isinItialized;
            }

            set
            {
                if (_isinItialized == value)
                {
                    return;
                }

                _isinItialized = value;
                NotifyPropertyChanged("Isinitialized");
            }
        }

        public bool IsInitializing
        {
            get
            {
                return _isInitializing;
            }

            set
            {
                if (_isInitializing == value)
                {
                    return;
                }

                _isInitializing = value;
                NotifyPropertyChanged("IsInitializing");
            }
        }

        /// <summary>
        ///     Attaches search result to direct search controller
        ///     This will operate upon previously saved history tracks
        /// </summary>
        public void Initialize(SearchResult searchResult)
        {
            // Ignores calls made while loading is in progress; once loading ends, a new call is
            // allowed and prepends the snapshot into the new result.
            if (IsInitializing)
            {
                return;
            }

            IsInitializing = true;

            _currentSearchResult = searchResult;
            // Copying first means the background loop enumerates a fixed list while the storage
            // collection goes on changing.
            var storedTracks = new List<ITrack>(_historyStorage.Tracks);
            // Detaching before attaching leaves exactly one handler, however many times Initialize
            // runs.
            _historyStorage.Tracks.CollectionChanged -= OnHistoryStorageTracksCollectionChanged;
            _historyStorage.Tracks.CollectionChanged += OnHistoryStorageTracksCollectionChanged;

            Task.Factory.StartNew(() =>
            {
                try
                {
                    foreach (ITrack track in storedTracks)
                    {
                        _currentSearchResult.PrependTrack(track, true);
                    }

                    IsInitializing = false;
                    Isinitialized = true;
                }
                catch (Exception)
                {
                    // On failure only the loading flag is cleared, so Isinitialized stays false
                    // and Initialize can be called again.
                    IsInitializing = false;
                }
            });
        }

        private void OnHistoryStorageTracksCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Events whose sender is not an ObservableCollection of ITrack are ignored.
            var collection = sender as ObservableCollection<ITrack>;
            if (collection == null)
            {
                return;
            }

            // Only additions are mirrored; removals, replacements and resets leave the result
            // unchanged.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (ITrack newHistoryTrack in e.NewItems)
                {
                    _currentSearchResult.PrependTrack(newHistoryTrack, true);
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
