/*
 * Wraps a plugin track as a bindable model that copies its name and duration and keeps them
 * current by listening to the native track's PropertyChanged event. Each instance belongs to one
 * Album, which SearchResult assigns, and collects content infos kept ordered by Rank from highest
 * to lowest. Year updates from the native track are written into the shared Album rather than
 * stored here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.Models
{
    public class Track : ModelBase
    {
        #region fields
        private string _name;
        private TimeSpan _duration;
        private Album _album;
        private bool _isRelevant;

        private ITrack _track;
        private List<IContentInfo> _contentInfoList;

        #endregion fields

        #region constructors

        public Track(ITrack track, bool isRelevant = false)
        {
            _track = track;
            this.Name = track.TrackName;
            this.Duration = track.Duration;
            this.IsRelevant = isRelevant;
            // This subscription makes later changes to the native track's name, duration or album
            // year flow into this model through OnNativeTrackPropertyChanged.
            _track.PropertyChanged += OnNativeTrackPropertyChanged;

            _contentInfoList = new List<IContentInfo>();
        }

        #endregion constructors

        #region properties

        public string Name
        {
            get { return _name; }
            set
            {
                // Skipping equal values keeps a change notification from firing when the native
                // track reports a name that has not changed.
                if(_name == value)
                {
                    return;
                }

                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            set
            {
                if (_duration == value)
                {
                    return;
                }

                _duration = value;
                NotifyPropertyChanged("Duration");
            }
        }

        public Album Album
        {
            get { return _album; }

            set
            {
                if (_album == value)
                {
                    return;
                }

                _album = value;
                NotifyPropertyChanged("Album");
            }
        }

        public bool IsRelevant
        {
            get { return _isRelevant; }

            // Only the constructor sets this, so the flag stays fixed from outside the class.
            private set
            {
                if(_isRelevant == value)
                {
                    return;
                }

                _isRelevant = value;
                NotifyPropertyChanged("IsRelevant");
            }
        }

        /// <summary>
        /// Returns the live list, but AppendContentInfo replaces that list, so readers should read
        /// this property again after its change notification.
        /// </summary>
        public IEnumerable<IContentInfo> ContentInfos
        {
            get
            {
                return _contentInfoList;
            }
        }

        public ITrack NativeTrack
        {
            get { return _track;  }
        }

        #endregion properties

        #region methods

        /// <summary>
        /// Merges the new items and re-sorts by Rank in descending order; for example, existing
        /// ranks 5 and 2 plus a new 3 give 5, 3, 2. OrderByDescending is stable, so equal ranks
        /// keep their insertion order. A null contentInfos argument makes AddRange throw.
        /// </summary>
        public void AppendContentInfo(IEnumerable<IContentInfo> contentInfos)
        {
            if (_contentInfoList != null)
            {

                _contentInfoList.AddRange(contentInfos);
                _contentInfoList = new List<IContentInfo>(_contentInfoList.OrderByDescending(item => item.Rank));
            }
            else
            {
                _contentInfoList = new List<IContentInfo>(contentInfos.OrderByDescending(item => item.Rank));
            }
            NotifyPropertyChanged("ContentInfos");
        }

        /// <summary>
        /// Reads Album.ArtistName, so Album must be set first or this throws.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} - {1}", this.Album.ArtistName, this.Name);
        }

        #endregion methods

        #region private methods

        /// <summary>
        /// Property names other than the three handled here are ignored. AlbumYear is applied to
        /// the Album shared by all its tracks, and is dropped while no Album is assigned.
        /// </summary>
        private void OnNativeTrackPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case "TrackName":
                    this.Name = _track.TrackName;
                    break;

                case "Duration":
                    this.Duration = _track.Duration;
                    break;

                case "AlbumYear":
                    if (this.Album != null)
                    {
                        this.Album.Year = _track.AlbumYear;
                    }
                    break;
            }
        }

        #endregion private methods
    }
}
