/*
 * Holds one track's metadata (names, duration, album year and cover URL) as a bindable object.
 * Each property setter compares the new value with the stored one and returns early when they are
 * equal. Otherwise it stores the value and raises PropertyChanged with that property's name
 * through EventsHelper.Raise, so assigning an unchanged value raises no event.
 */
using System;
using System.ComponentModel;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.InfoSearch.Models
{
    public class Track : ITrack, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region Fields (6) 

        /// <summary>
        /// Being protected, these two fields can be written directly by derived types, which
        /// bypasses the setters and raises no change notification.
        /// </summary>
        protected string _artistName;
        protected string _trackName;
        private TimeSpan _duration;
        private string _albumName;
        private int? _albumYear;
        private string _coverUrl;

        #endregion Fields 

        #region Properties (6) 

        public string TrackName
        {
            get { return _trackName; }
            set
            {
                // For strings == compares contents, so assigning an equal but separate string
                // instance raises no event.
                if (_trackName == value)
                    return;
                _trackName = value;

                OnPropertyChanged("TrackName");
            }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            set
            {
                if (_duration == value)
                    return;
                _duration = value;

                OnPropertyChanged("Duration");
            }
        }

        public string ArtistName
        {
            get { return _artistName; }
            set
            {
                if (_artistName == value)
                    return;
                _artistName = value;

                OnPropertyChanged("ArtistName");
            }
        }

        public string AlbumName
        {
            get { return _albumName; }
            set
            {
                if (_albumName == value)
                    return;
                _albumName = value;

                OnPropertyChanged("AlbumName");
            }
        }

        public int? AlbumYear
        {
            get { return _albumYear; }
            set
            {
                // Nullable comparison treats null as equal only to null, so changing between null
                // and a year such as 2004 raises an event.
                if (_albumYear == value)
                    return;
                _albumYear = value;

                OnPropertyChanged("AlbumYear");
            }
        }

        public string CoverUrl
        {
            get { return _coverUrl; }
            set
            {
                if (_coverUrl == value)
                    return;
                _coverUrl = value;

                OnPropertyChanged("CoverUrl");
            }
        }

        #endregion Properties 

        #region Methods (2) 

        /// <summary>
        /// Always true here; derived types can override it to return a different answer.
        /// </summary>
        public virtual bool IsArtistNameNecessary()
        {
            return true;
        }

        #region Protected Methods (1) 

        /// <summary>
        /// The name passed in must match the property name exactly, or bindings listening for that
        /// property are not refreshed.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            EventsHelper.Raise(PropertyChanged, this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Protected Methods 

        #endregion Methods 
    }
}
