using System;
using System.ComponentModel;
using GoCartMonad;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.Logic.Search
{
    /// <summary>
    /// A track known to Last.fm whose YouTube video is found on demand (ExtractVideoId).
    /// </summary>
    public abstract class LastFmTrack : ITrack
    {
        #region Constants

        private const string LastFmPageUrlTemplate = "https://www.last.fm/music/{0}/_/{1}";

        #endregion

        #region Fields

        protected string _artistName;
        protected string _trackName;
        private string _albumName;
        private int? _albumYear;
        private TimeSpan _duration;
        private string _coverUrl;

        #endregion

        #region Properties

        /// <summary>
        /// The track name.
        /// </summary>
        public string TrackName
        {
            get { return _trackName; }
            set
            {
                if (_trackName == value)
                {
                    return;
                }

                _trackName = value;
                OnPropertyChanged("TrackName");
            }
        }

        /// <summary>
        /// The artist name.
        /// </summary>
        public string ArtistName
        {
            get { return _artistName; }
            set
            {
                if (_artistName == value)
                {
                    return;
                }

                _artistName = value;
                OnPropertyChanged("ArtistName");
            }
        }

        /// <summary>
        /// The album name, when known.
        /// </summary>
        public string AlbumName
        {
            get { return _albumName; }
            set
            {
                if (_albumName == value)
                {
                    return;
                }

                _albumName = value;
                OnPropertyChanged("AlbumName");
            }
        }

        /// <summary>
        /// The release year of the album, when known.
        /// </summary>
        public int? AlbumYear
        {
            get { return _albumYear; }
            set
            {
                if (_albumYear == value)
                {
                    return;
                }

                _albumYear = value;
                OnPropertyChanged("AlbumYear");
            }
        }

        /// <summary>
        /// The duration of the track.
        /// </summary>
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
                OnPropertyChanged("Duration");
            }
        }

        /// <summary>
        /// The address of the album cover, when known.
        /// </summary>
        public string CoverUrl
        {
            get { return _coverUrl; }
            set
            {
                if (_coverUrl == value)
                {
                    return;
                }

                _coverUrl = value;
                OnPropertyChanged("CoverUrl");
            }
        }

        /// <summary>
        /// The id of the track's YouTube video once it has been looked for; empty when none was
        /// found.
        /// </summary>
        public virtual string VideoId
        {
            get { return null; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised after a property has changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public methods

        /// <summary>
        /// Looks for the track's YouTube video and returns its id, or nothing.
        /// </summary>
        public virtual Maybe<string> ExtractVideoId()
        {
            return new Maybe<string>(null);
        }

        /// <summary>
        /// The markup of the track's page on Last.fm.
        /// </summary>
        public string GetLastFmPageContent(IUrlSourceRequester requester)
        {
            return requester.RequestSource(string.Format(LastFmPageUrlTemplate, EscapePageName(_artistName), EscapePageName(_trackName)));
        }

        /// <summary>
        /// The artist is always shown with the track.
        /// </summary>
        public bool IsArtistNameNecessary()
        {
            return true;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Tells the listeners that VideoId has been found out.
        /// </summary>
        protected void OnVideoIdReceived()
        {
            OnPropertyChanged("VideoId");
        }

        /// <summary>
        /// Tells the listeners that the named property has changed.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            EventsHelper.Raise(PropertyChanged, this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Last.fm page addresses write a space as '+'.
        /// </summary>
        private static string EscapePageName(string name)
        {
            return Uri.EscapeDataString(name ?? string.Empty).Replace("%20", "+");
        }

        #endregion
    }
}
