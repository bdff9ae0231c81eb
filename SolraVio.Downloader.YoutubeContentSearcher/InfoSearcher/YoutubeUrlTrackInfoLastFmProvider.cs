/*
 * Fills a YoutubeUrlTrack from its video id: the video info supplies the title and duration, and a
 * track.search request built by the request generator is then used to find a cleaner track name.
 * The artist name is set to a fixed site name and the album is cleared before the lookup. Track
 * must be set before Execute, which changes it in place and returns nothing.
 */
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.YoutubeContentSearcher.Tools;
using SolraVio.Miscellaneous.Tools;
using SimMetrics.Net.API;
using SimMetrics.Net.Metric;
using System;
using System.Threading;

namespace SolraVio.Downloader.YoutubeContentSearcher.InfoSearcher
{
    public class YoutubeUrlTrackInfoLastFmProvider : IYoutubeUrlTrackInfoProvider
    {
        #region Constants

        /// <summary>
        /// Minimum similarity for a search hit to be accepted; since it is positive, any accepted
        /// hit also passes the maxSimilarity &gt; 0 check in TuneTrack.
        /// </summary>
        private const double SimilarityThreshold = 0.98;

        #endregion

        #region Fields

        private static readonly AbstractStringMetric StringMetric = new SmithWaterman();

        private IRequestGenerator _requestGenerator;

        #endregion

        #region Constructors

        public YoutubeUrlTrackInfoLastFmProvider(IRequestGenerator requestGenerator)
        {
            _requestGenerator = requestGenerator;
        }

        #endregion

        #region Properties

        public YoutubeUrlTrack Track { get; set; }

        #endregion

        #region Methods

        public void Execute(CancellationToken cancellationToken)
        {
            Track.ArtistName = "www.youtube.com";

            var rssParser = new YoutubeVideoInfoRssParser(new WebHelper.WebContext { Cancellation = cancellationToken });
            var rssParameters = rssParser.GetRssParameters(Track.VideoId);
            string jsonParameter;
            // Without player_response the video info cannot be used, so Execute throws rather than
            // continuing.
            if (!rssParameters.TryGetValue("player_response", out jsonParameter))
            {
                throw new ApplicationException("Invalid youtube rss");
            }

            var jsonRoot = new SharpJSON.JSONObject(jsonParameter);

            var title = jsonRoot.GetJSONObject("videoDetails").GetString("title");
            // Plus signs are turned into spaces, as in form-encoded text.
            title = title.Replace('+', ' ');

            int lengthSeconds = jsonRoot.GetJSONObject("videoDetails").GetInt("lengthSeconds");
            // lengthSeconds becomes the duration; for example, 245 gives 00:04:05.
            Track.Duration = new TimeSpan(0, 0, lengthSeconds);
            Track.AlbumName = null;

            var result = title;

            // Any exception from the lookup, including the OperationCanceledException from the
            // token check inside TuneTrack, ends here, and the raw title becomes the track name.
            try
            {
                TuneTrack(Track, result, cancellationToken);
            }
            catch (Exception)
            {
                SetDefaultMetadata(Track, result);
            }
        }

        private void TuneTrack(YoutubeUrlTrack track, string title, CancellationToken cancellationToken)
        {
            var titleProcessed = YoutubeTitleProcessor.ProcessTitle(title);
            var request = _requestGenerator.GenerateRequest("method=track.search&track=" + Uri.EscapeDataString(titleProcessed));
            var webContext = new WebHelper.WebContext() { Cancellation = cancellationToken };

            var response = new SharpJSON.JSONObject(WebHelper.GetAllWebContentAsText(request, webContext));
            var results = response.GetJSONObject("results").GetJSONObject("trackmatches").GetJSONArray("track");

            // A value of -1 marks that no hit has been accepted yet.
            double maxSimilarity = -1;
            string bestMatchingTrackName = null;

            var titleProcessedLower = titleProcessed.ToLower(System.Globalization.CultureInfo.InvariantCulture);

            for (int i = 0; i < results.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var el = results.GetJSONObject(i);
                var trackName = el.GetString("name");
                var artistAndTrack = el.GetString("artist") + " " + trackName;
                artistAndTrack = artistAndTrack.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                // Each hit is compared as lowercase "artist track" text against the lowercased
                // processed title.
                var similarity = StringMetric.GetSimilarity(artistAndTrack, titleProcessedLower);

                if (similarity >= YoutubeUrlTrackInfoLastFmProvider.SimilarityThreshold && similarity > maxSimilarity)
                {
                    maxSimilarity = similarity;
                    bestMatchingTrackName = trackName;

                    // A perfect score cannot be beaten, so the scan stops early.
                    if (similarity >= 1)
                    {
                        break;
                    }
                }
            }

            if (maxSimilarity > 0)
            {
                // Only the hit's track name is kept, not its artist.
                track.TrackName = bestMatchingTrackName;
            }
            else
            {
                SetDefaultMetadata(track, title);
            }
        }

        private void SetDefaultMetadata(YoutubeUrlTrack track, string title)
        {
            track.TrackName = title;
        }

        #endregion
    }
}
