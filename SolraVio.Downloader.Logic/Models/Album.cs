using System.Collections.ObjectModel;
using SolraVio.Downloader.Logic.Images;

namespace SolraVio.Downloader.Logic.Models
{
    /// <summary>
    /// An album of a search result: its names, year, covers and the tracks found for it.
    /// </summary>
    public class Album : ModelBase
    {
        #region Fields

        private string _name;
        private string _artistName;
        private int? _year;
        private IImage _cover;
        private string _coverUrl;
        private string _largeCoverUrl;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates an empty album. The two flags tell that the name or the artist is a placeholder;
        /// isArtistNameNecessary is false for tracks that carry no real artist and album.
        /// </summary>
        public Album(string name, string artistName, bool isArtistNameNecessary, int? year, bool isUnknownAlbum, bool isUnknownArtist)
        {
            _name = name;
            _artistName = artistName;
            _year = year;
            AlbumPresentationNeeded = isArtistNameNecessary;
            IsUnknownAlbum = isUnknownAlbum;
            IsUnknownArtist = isUnknownArtist;
            Tracks = new ObservableCollection<Track>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The album name.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value)
                {
                    return;
                }

                _name = value;
                NotifyPropertyChanged("Name");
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
                NotifyPropertyChanged("ArtistName");
            }
        }

        /// <summary>
        /// The release year, when known.
        /// </summary>
        public int? Year
        {
            get { return _year; }
            set
            {
                if (_year == value)
                {
                    return;
                }

                _year = value;
                NotifyPropertyChanged("Year");
            }
        }

        /// <summary>
        /// The cover shown with the album; null until it has been loaded.
        /// </summary>
        public IImage Cover
        {
            get { return _cover; }
            set
            {
                if (_cover == value)
                {
                    return;
                }

                _cover = value;
                NotifyPropertyChanged("Cover");
            }
        }

        /// <summary>
        /// The address of the cover.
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
                NotifyPropertyChanged("CoverUrl");
            }
        }

        /// <summary>
        /// The address of the largest cover, saved beside downloaded albums.
        /// </summary>
        public string LargeCoverUrl
        {
            get { return _largeCoverUrl; }
            set
            {
                if (_largeCoverUrl == value)
                {
                    return;
                }

                _largeCoverUrl = value;
                NotifyPropertyChanged("LargeCoverUrl");
            }
        }

        /// <summary>
        /// The tracks of the album found so far.
        /// </summary>
        public ObservableCollection<Track> Tracks { get; private set; }

        /// <summary>
        /// True when the album name is a placeholder.
        /// </summary>
        public bool IsUnknownAlbum { get; private set; }

        /// <summary>
        /// True when the artist name is a placeholder.
        /// </summary>
        public bool IsUnknownArtist { get; private set; }

        /// <summary>
        /// True when the album is shown as an album (its tracks have a real artist).
        /// </summary>
        public bool AlbumPresentationNeeded { get; private set; }

        #endregion
    }
}
