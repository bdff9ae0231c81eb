using System;
using GoCartMonad;
using SolraVio.Downloader.InfoSearch.Models;

namespace SolraVio.Downloader.Logic.Search
{
    /// <summary>
    /// A track known to Last.fm whose YouTube video is found on demand (ExtractVideoId).
    /// </summary>
    public abstract class LastFmTrack : Track
    {
        #region Constants

        private const string LastFmPageUrlTemplate = "https://www.last.fm/music/{0}/_/{1}";

        #endregion

        #region Properties

        /// <summary>
        /// The id of the track's YouTube video once it has been looked for; empty when none was
        /// found.
        /// </summary>
        public virtual string VideoId
        {
            get { return null; }
        }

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

        #endregion

        #region Protected methods

        /// <summary>
        /// Tells the listeners that VideoId has been found out.
        /// </summary>
        protected void OnVideoIdReceived()
        {
            OnPropertyChanged("VideoId");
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
