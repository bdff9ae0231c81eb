/*
 * Walks the tracks of a SearchResult in album order, treating all albums as one list, and keeps
 * HasNextTrack and HasPreviousTrack in step with CurrentTrack. Initialize subscribes to the
 * result's album collection and to every album's track collection. Any change to either
 * collection, or a new CurrentTrack, reruns UpdateHasNextPreviousProperties. GetNextTrack and
 * GetPreviousTrack only compute a neighbour; the caller moves by assigning CurrentTrack.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Playback.Base;
using System.Linq;

namespace SolraVio.Downloader.Logic.Playback
{
    public class SearchResultPlaylistIterator : IPlaylistIterator, INotifyPropertyChanged
    {
        #region fields

        private bool _hasNextTrack;
        private bool _hasPreviousTrack;
        private Track _currentTrack;
        private SearchResult _currentSearchResult;

        #endregion fields

        #region IPlaylistIterator members

        /// <summary>
        /// Passing the same instance again does nothing. Handlers are removed from the old result
        /// before the field is replaced, since DetachFromAlbums reads the field. CurrentTrack is
        /// kept, so if it is not in the new result, both flags become false.
        /// </summary>
        public void Initialize(SearchResult searchResult)
        {
            if (searchResult == null)
            {
                throw new ArgumentNullException("searchResult");
            }
            if (_currentSearchResult == searchResult)
            {
                return;
            }

            DetachFromAlbums();
            _currentSearchResult = searchResult;
            AttachToAlbums();
            UpdateHasNextPreviousProperties();
        }

        public bool HasNextTrack
        {
            get { return _hasNextTrack; }

            set
            {
                // IsCurrentTrackLast is updated from the new value even when HasNextTrack itself
                // does not change.
                IsCurrentTrackLast = !value;
                if(_hasNextTrack == value)
                {
                    return;
                }

                _hasNextTrack = value;
                NotifyPropertyChanged("HasNextTrack");

                IsCurrentTrackLast = !_hasNextTrack;
            }
        }

        public bool HasPreviousTrack
        {
            get { return _hasPreviousTrack; }

            set
            {
                if (_hasPreviousTrack == value)
                {
                    return;
                }

                _hasPreviousTrack = value;
                NotifyPropertyChanged("HasPreviousTrack");
            }
        }

        public Track CurrentTrack
        {
            get { return _currentTrack; }
            set
            {
                if (_currentTrack == value)
                {
                    return;
                }

                _currentTrack = value;
                // Flags are recomputed before CurrentTrack is announced, so listeners of
                // CurrentTrack see flags that already match it.
                UpdateHasNextPreviousProperties();
                NotifyPropertyChanged("CurrentTrack");
            }
        }

        public bool IsCurrentTrackLast
        {
            get;
            private set;
        }

        /// <summary>
        /// With no current track, this returns the first track of the first album. Otherwise it
        /// finds the album holding the current track; for example, with two albums and the current
        /// track last of three in the first, index 2 becomes 3, which is not below 3, so the first
        /// track of the second album is returned, or null if that album is empty. Null also comes
        /// back at the end of the last album, or when the current track is no longer in any album.
        /// </summary>
        public Track GetNextTrack()
        {
            if(_currentSearchResult == null)
            {
                return null;
            }
            
            if (CurrentTrack == null)
            {
                var album = _currentSearchResult.Albums.FirstOrDefault();
                return album == null ? null : album.Tracks.FirstOrDefault();
            }

            var currentAlbum = _currentSearchResult.Albums.FirstOrDefault(x => x.Tracks.Contains(CurrentTrack));
            if (currentAlbum != null)
            {
                var index = currentAlbum.Tracks.IndexOf(CurrentTrack);

                if (currentAlbum.Tracks.Count > ++index)
                {
                    return currentAlbum.Tracks[index];
                }
                else
                {
                    var indexAlbum = _currentSearchResult.Albums.IndexOf(currentAlbum);

                    if(_currentSearchResult.Albums.Count > ++indexAlbum)
                    {
                        return _currentSearchResult.Albums[indexAlbum].Tracks.FirstOrDefault();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the same search backwards: from the first track of an album, it returns the last
        /// track of the previous album. With no current track, it also returns the first track of
        /// the first album, not the last.
        /// </summary>
        public Track GetPreviousTrack()
        {
            if (_currentSearchResult == null)
            {
                return null;
            }

            if (CurrentTrack == null)
            {
                var album = _currentSearchResult.Albums.FirstOrDefault();
                return album == null ? null : album.Tracks.FirstOrDefault();
            }

            var currentAlbum = _currentSearchResult.Albums.FirstOrDefault(x => x.Tracks.Contains(CurrentTrack));
            if (currentAlbum != null)
            {
                var index = currentAlbum.Tracks.IndexOf(CurrentTrack);

                if (0 <= --index)
                {
                    return currentAlbum.Tracks[index];
                }
                else
                {
                    var indexAlbum = _currentSearchResult.Albums.IndexOf(currentAlbum);

                    if (0 <= --indexAlbum)
                    {
                        return _currentSearchResult.Albums[indexAlbum].Tracks.LastOrDefault();
                    }
                }
            }

            return null;
        }

        #endregion IPlaylistIterator members

        #region private methods

        /// <summary>
        /// Derives both flags from the position of CurrentTrack, and a track missing from every
        /// album clears both. Example: with two albums and the current track at index 1 of two in
        /// the first, indexTrack becomes 2 and there is no later track there, but album index 0
        /// plus one is below two albums, so HasNextTrack is true. HasPreviousTrack is true unless
        /// the track is first in the first album.
        /// </summary>
        private void UpdateHasNextPreviousProperties()
        {
            Album currentAlbum = null;
            if (_currentSearchResult != null)
            {
                currentAlbum = _currentSearchResult.Albums.FirstOrDefault(x => x.Tracks.Contains(CurrentTrack));
            }
            if (currentAlbum != null)
            {
                var indexTrack = currentAlbum.Tracks.IndexOf(CurrentTrack);

                if (currentAlbum.Tracks.Count >= ++indexTrack)
                {
                    var indexAlbum = _currentSearchResult.Albums.IndexOf(currentAlbum);
                    if (currentAlbum.Tracks.Count > indexTrack || _currentSearchResult.Albums.Count > ++indexAlbum)
                    {
                        HasNextTrack = true;
                    }
                    else
                    {
                        HasNextTrack = false;
                    }
                }
                else
                {
                    var indexAlbum = _currentSearchResult.Albums.IndexOf(currentAlbum);

                    if (_currentSearchResult.Albums.Count > ++indexAlbum)
                    {
                        var indexA = _currentSearchResult.Albums.IndexOf(currentAlbum);

                        if (_currentSearchResult.Albums.Count > ++indexA)
                        {
                            HasNextTrack = true;
                        }
                        else
                        {
                            HasNextTrack = false;
                        }
                    }
                }

                // indexTrack was incremented above, so it is read again before the backward check.
                indexTrack = currentAlbum.Tracks.IndexOf(CurrentTrack);
                if (0 <= --indexTrack)
                {
                    HasPreviousTrack = true;
                }
                else
                {
                    var indexAlbum = _currentSearchResult.Albums.IndexOf(currentAlbum);

                    if (0 <= --indexAlbum)
                    {
                        HasPreviousTrack = true;
                    }
                    else
                    {
                        HasPreviousTrack = false;
                    }
                }
            }
            else
            {
                HasNextTrack = false;
                HasPreviousTrack = false;
            }
        }

        #endregion private methods

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion INotifyPropertyChanged members

        #region event handlers

        /// <summary>
        /// Only Add and Remove change track-collection subscriptions; other actions, such as Reset
        /// or Replace, just recompute the flags.
        /// </summary>
        private void OnSearchResultAlbumsChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (Album album in args.NewItems)
                {
                    AttachToAlbum(album);
                }
            }
            else if (args.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (Album album in args.OldItems)
                {
                    DetachFromAlbum(album);
                }
            }

            UpdateHasNextPreviousProperties();
        }

        /// <summary>
        /// Any track change in a subscribed album can move the current track's neighbours, so both
        /// flags are recomputed.
        /// </summary>
        private void OnAlbumTracksChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            UpdateHasNextPreviousProperties();
        }

        #endregion event handlers

        #region private methods

        /// <summary>
        /// Subscribes to the album collection first and then to each album already present; albums
        /// added later are handled by OnSearchResultAlbumsChanged.
        /// </summary>
        private void AttachToAlbums()
        {
            if (_currentSearchResult == null)
            {
                return;
            }

            _currentSearchResult.Albums.CollectionChanged += OnSearchResultAlbumsChanged;

            foreach (var album in _currentSearchResult.Albums)
            {
                AttachToAlbum(album);
            }
        }

        private void DetachFromAlbums()
        {
            if (_currentSearchResult == null)
            {
                return;
            }

            _currentSearchResult.Albums.CollectionChanged -= OnSearchResultAlbumsChanged;

            foreach (var album in _currentSearchResult.Albums)
            {
                DetachFromAlbum(album);
            }
        }

        private void AttachToAlbum(Album album)
        {
            if (album != null)
            {
                album.Tracks.CollectionChanged += OnAlbumTracksChanged;
            }
        }

        private void DetachFromAlbum(Album album)
        {
            if (album != null)
            {
                album.Tracks.CollectionChanged -= OnAlbumTracksChanged;
            }
        }

        #endregion private methods
    }
}
