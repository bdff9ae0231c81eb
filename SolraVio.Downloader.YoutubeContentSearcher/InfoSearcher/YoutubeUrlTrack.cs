/*
 * Track model that carries a YouTube video id with change notification and does not require an
 * artist name.
 */
using SolraVio.Downloader.InfoSearch.Models;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.YoutubeContentSearcher.InfoSearcher
{
    public class YoutubeUrlTrack : Track, IYoutubeUrlTrack
    {
        #region Fields

        private string _videoId;

        #endregion

        #region Properties

        public string VideoId
        {
            get
            {
                return _videoId;
            }

            set
            {
                // Equal values return early, so PropertyChanged is raised only on a real change.
                if (_videoId == value)
                {
                    return;
                }

                _videoId = value;
                OnPropertyChanged("VideoId");
            }
        }

        #endregion

        #region Overriden methods

        public override bool IsArtistNameNecessary()
        {
            return false;
        }

        #endregion
    }
}
