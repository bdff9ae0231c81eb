using System.Collections.ObjectModel;

namespace SolraVio.Downloader.Logic.Models
{
    /// <summary>
    /// A music genre (a Last.fm tag) and its top artists, filled by an IGenreInfoLoader.
    /// </summary>
    public class Genre : ModelBase
    {
        #region Fields

        private bool _isLoading;

        #endregion

        #region Constructors

        /// <summary>
        /// A genre with no artists yet.
        /// </summary>
        public Genre(string name)
        {
            Name = name;
            TopArtists = new ObservableCollection<Artist>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The genre name, as the tag is named.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The top artists of the genre, best first.
        /// </summary>
        public ObservableCollection<Artist> TopArtists { get; private set; }

        /// <summary>
        /// True while the loader is fetching the top artists.
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                if (_isLoading == value)
                {
                    return;
                }

                _isLoading = value;
                NotifyPropertyChanged("IsLoading");
            }
        }

        #endregion
    }
}
