/*
 * Turns application events (launch, crash, track and album downloads, playback, searches,
 * social-button clicks, history window) into category/action/optional-label EventHit objects and
 * passes each one to a single shared AnalyticsCollectorBase. Every public method sends exactly one
 * hit. Most go through the two private SendEvent overloads, and the rest build the same hit
 * inline. Track and album labels come from FormatTrackLabel. The class holds no state beyond the
 * injected collector.
 */
using GAnalytics.Extensions;
using GAnalytics.GAnalytics;
using GAnalytics.Parameters;
using GAnalytics.Parameters.Common;
using GAnalytics.Parameters.Events;

namespace SolraVio.Downloader.SCollector.GoogleAnalytics
{
    public class BoomAnalyticsSender : IBoomAnalyticsSender
    {
        /// <summary>
        /// Every hit from this class goes to this collector, and the class never replaces it.
        /// </summary>
        private readonly AnalyticsCollectorBase _googleAnalyticsCollector;

        public BoomAnalyticsSender(AnalyticsCollectorBase googleAnalyticsCollector)
        {
            _googleAnalyticsCollector = googleAnalyticsCollector;
        }

        public void SendEventApplicationStarted()
        {
            SendEvent("Launch", "Start");
        }

        public void SendEventApplicationFinished()
        {
            // This hit adds SessionControl.End, so it is built inline instead of going through
            // SendEvent. It is the only hit here with an extra parameter.
            _googleAnalyticsCollector.Send(new EventHit("Launch", "Finish").Add((IParameter) SessionControl.End));
        }

        public void SendEventApplicationCrashed()
        {
            SendEvent("Launch", "Crash");
        }

        public void SendEventTrackDownloadingStarted(string artistName, string trackName)
        {
            SendEvent("TrackDownloading", "Started",
                      FormatTrackLabel(artistName, trackName));
        }

        public void SendEventTrackDownloadingFinished(string artistName, string trackName)
        {
            SendEvent("TrackDownloading", "Finished",
                      FormatTrackLabel(artistName, trackName));
        }

        public void SendEventTrackDownloadingError(string artistName, string trackName)
        {
            SendEvent("TrackDownloading", "Error",
                     FormatTrackLabel(artistName, trackName));
        }

        public void SendEventTrackPlaybackStarted(string artistName, string trackName)
        {
            SendEvent("TrackPlayback", "Started",
                      FormatTrackLabel(artistName, trackName));
        }

        public void SendEventTrackPlaybackFinished(string artistName, string trackName)
        {
            _googleAnalyticsCollector.Send(new EventHit("TrackPlayback", "Finished",
                      FormatTrackLabel(artistName, trackName)));
        }

        /// <summary>
        /// The search text is sent as the action, not as a label, so each distinct string appears
        /// as its own action.
        /// </summary>
        public void SendEventNothingFound(string searchString)
        {
            SendEvent("Search nothing found", searchString);
        }

        /// <summary>
        /// The category is fixed to "Search", and the caller chooses both the action and the label.
        /// </summary>
        public void SendEventSearchStarted(string action, string label)
        {
            SendEvent("Search", action, label);
        }

        public void SendEventTwitted()
        {
            SendEvent("Track social buttons", "Twitted");
        }

        public void SendEventMailed()
        {
            SendEvent("Track social buttons", "Emailed");
        }

        public void SendEventFacebooked()
        {
            SendEvent("Track social buttons", "Facebooked");
        }

        /// <summary>
        /// Joins the names with " - ", so ("Artist", "Song") gives "Artist - Song". string.Format
        /// writes null as empty, so (null, "Song") gives " - Song".
        /// </summary>
        private static string FormatTrackLabel(string artistName, string trackName)
        {
            return string.Format("{0} - {1}", artistName, trackName);
        }

        private void SendEvent(string category, string action, string label)
        {
            _googleAnalyticsCollector.Send(new EventHit(category, action, label));
        }
        private void SendEvent(string category, string action)
        {
            _googleAnalyticsCollector.Send(new EventHit(category, action));
        }

        public void SendEventTwittedOnMainView()
        {
            _googleAnalyticsCollector.Send(new EventHit("Main view social buttons", "Twitted"));
        }

        public void SendEventFacebookedOnMainView()
        {
            _googleAnalyticsCollector.Send(new EventHit("Main view social buttons", "Facebooked"));
        }

        public void SendEventOpenedHistoryWindow()
        {
            _googleAnalyticsCollector.Send(new EventHit("History window", "Opened"));
        }

        /// <summary>
        /// Reuses the track label format with the album name in the second slot.
        /// </summary>
        public void SendEventStartedDownloadingAll(string artistName, string albumName)
        {
            _googleAnalyticsCollector.Send(new EventHit("AllDownloading", "Started", FormatTrackLabel(artistName, albumName)));
        }

        public void SendEventFinishedDownloadingAll(string artistName, string albumName)
        {
            _googleAnalyticsCollector.Send(new EventHit("AllDownloading", "Finished", FormatTrackLabel(artistName, albumName)));
        }
    }
}
