using SolraVio.Downloader.Logic.Images;

namespace SolraVio.Downloader.Logic.Models
{
    /// <summary>
    /// An artist shown with a picture (genre top artists, search history).
    /// </summary>
    public class Artist : ModelBase
    {
        #region Fields

        private IImage _cover;
        private string _coverUrl;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates the model of an artist.
        /// </summary>
        public Artist(SolraVio.Miscellaneous.Interface.Artist artist)
        {
            Name = artist.Name;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The artist name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The picture of the artist; null until it has been loaded.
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
        /// The address of the picture.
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

        #endregion
    }
}
