/*
 * Wraps another provider and resolves a direct playback link for the top-ranked entry only,
 * passing the other entries through untouched. IYoutubeParser returns the link together with its
 * content type, and both are stored on that entry.
 */
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Downloader.YoutubeContentSearcher.Tools;
using SolraVio.Downloader.YoutubeContentSearcher.YoutubeVideoPage;
using SimMetrics.Net.API;
using SimMetrics.Net.Metric;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    public class YoutubePlayableVideoEntriesProvider : IYoutubeVideoEntriesProvider
    {
        private IYoutubeVideoEntriesProvider _youtubeVideoEntriesProvider;
        private IYoutubeParser _youtubeParser;

        public YoutubePlayableVideoEntriesProvider(IYoutubeVideoEntriesProvider youtubeSortedVideoEntriesProvider, IYoutubeParser youtubeParser)
        {
            _youtubeVideoEntriesProvider = youtubeSortedVideoEntriesProvider;
            _youtubeParser = youtubeParser;
        }

        #region Implementation of IYoutubeVideoEntriesProvider

        public YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            var youtubeVideoEntries = _youtubeVideoEntriesProvider.GetEntries(track, resultEntriesCount, processingEntriesCount);
            // An empty result has no first entry to resolve, so it is returned as it is.
            if (youtubeVideoEntries.Length == 0)
            {
                return youtubeVideoEntries;
            }
            
            // Only index 0, the entry the inner provider ranked first, gets a playback link.
            SetPlaybackUrl(youtubeVideoEntries[0]);

            return youtubeVideoEntries;
        }

        private void SetPlaybackUrl(YoutubeVideoEntry youtubeVideoEntry)
        {
            DirectLinkContentType urlContentType;
            // The content type comes back through the out parameter alongside the link.
            var uri = _youtubeParser.GetContentDirectLink(youtubeVideoEntry.Url, out urlContentType);
            youtubeVideoEntry.PlaybackUrl = uri;
            youtubeVideoEntry.PlaybackUrlContentType = urlContentType;
        }

        #endregion
    }
}
