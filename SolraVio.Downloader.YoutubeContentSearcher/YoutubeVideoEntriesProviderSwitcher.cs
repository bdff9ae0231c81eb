/*
 * Falls back from a primary provider to an emergency provider when the primary returns null or no
 * entries, and stays on the emergency provider for every later call on this instance. Exceptions
 * from either provider are not caught here.
 */
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    public class YoutubeVideoEntriesProviderSwitcher : IYoutubeVideoEntriesProvider
    {
        private readonly IYoutubeVideoEntriesProvider _primaryVideoEntriesProvider;
        private readonly IYoutubeVideoEntriesProvider _emergencyVideoEntriesProvider;

        private IYoutubeVideoEntriesProvider _currentVideoEntriesProvider;

        public YoutubeVideoEntriesProviderSwitcher(IYoutubeVideoEntriesProvider primaryVideoEntriesProvider, IYoutubeVideoEntriesProvider emergencyVideoEntriesProvider)
        {
            _primaryVideoEntriesProvider = primaryVideoEntriesProvider;
            _emergencyVideoEntriesProvider = emergencyVideoEntriesProvider;

            _currentVideoEntriesProvider = _primaryVideoEntriesProvider;
        }

        public YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            var entries = _currentVideoEntriesProvider.GetEntries(track, resultEntriesCount, processingEntriesCount);
            // The second condition keeps an empty emergency result from causing another switch or
            // a repeated query.
            if ((entries == null || entries.Length == 0) && _currentVideoEntriesProvider != _emergencyVideoEntriesProvider)
            {
                _currentVideoEntriesProvider = _emergencyVideoEntriesProvider;
                entries = _currentVideoEntriesProvider.GetEntries(track, resultEntriesCount, processingEntriesCount);
            }
            // A null result from the emergency provider becomes an empty array, so callers never
            // receive null.
            return entries ?? new YoutubeVideoEntry[] { };
        }
    }
}
