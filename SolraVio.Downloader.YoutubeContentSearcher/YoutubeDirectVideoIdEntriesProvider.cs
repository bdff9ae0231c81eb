/*
 * Turns a track that carries a YouTube video id into a one-element entry array holding the
 * relative watch URL, the track's name and duration, search index 0, and a playback URL resolved
 * from that watch URL. Both count arguments are ignored.
 */
using SolraVio.Downloader.AudioExtractor.Youtube;
using SolraVio.Downloader.Infrastructure.Abstract;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    public class YoutubeDirectVideoIdEntriesProvider : IYoutubeVideoEntriesProvider
    {
        readonly IInfrastructure _infrastructure;

        public YoutubeDirectVideoIdEntriesProvider(IInfrastructure infrastructure)
        {
            _infrastructure = infrastructure;
        }

        public YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            // The cast throws InvalidCastException for a track without a video id; the searcher
            // only routes IYoutubeUrlTrack tracks here.
            var youtubeUrlTrack = (IYoutubeUrlTrack)track;
            var youtubeVideoEntry = new YoutubeVideoEntry
            {
                Url = "/watch?v=" + youtubeUrlTrack.VideoId,
                Title = track.TrackName,
                Duration = track.Duration,
                SearchResultIndex = 0
            };

            SetPlaybackUrl(youtubeVideoEntry);

            return new[] { youtubeVideoEntry };
        }

        private void SetPlaybackUrl(YoutubeVideoEntry youtubeVideoEntry)
        {
            // A new parser is created on each call, with no handler attached for its parsing
            // issues.
            var youtubeParser = new YoutubeDirectLinkParser(null);
            var playbackUrl = youtubeParser.GetContentDirectLink(youtubeVideoEntry.Url);
            youtubeVideoEntry.PlaybackUrl = playbackUrl;
        }
    }
}
