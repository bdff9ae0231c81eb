/*
 * Declares the analytics calls as fire-and-forget methods with no return value.
 * BoomAnalyticsSender implements each one as a single category/action hit.
 */
namespace SolraVio.Downloader.SCollector.GoogleAnalytics
{
    public interface IBoomAnalyticsSender
    {
        void SendEventApplicationStarted();

        void SendEventApplicationFinished();
        
        /// <summary>
        /// The implementation sends the search string as the event action.
        /// </summary>
        void SendEventNothingFound(string searchString);
        
        void SendEventTrackDownloadingStarted(string artistName, string trackName);
        
        void SendEventTrackDownloadingFinished(string artistName, string trackName);
        
        void SendEventTrackDownloadingError(string artistName, string trackName);

        /// <summary>
        /// The implementation passes the action and label through unchanged under a fixed "Search"
        /// category.
        /// </summary>
        void SendEventSearchStarted(string action, string label);

        void SendEventTrackPlaybackStarted(string artistName, string trackName);

        void SendEventTrackPlaybackFinished(string artistName, string trackName);

        void SendEventTwitted();

        void SendEventMailed();

        void SendEventFacebooked();

        void SendEventTwittedOnMainView();

        void SendEventFacebookedOnMainView();

        void SendEventOpenedHistoryWindow();

        /// <summary>
        /// These are the album-level pair, and the implementation labels them "artist - album".
        /// </summary>
        void SendEventStartedDownloadingAll(string artistName, string albumName);

        void SendEventFinishedDownloadingAll(string artistName, string albumName);

        void SendEventApplicationCrashed();
    }
}
