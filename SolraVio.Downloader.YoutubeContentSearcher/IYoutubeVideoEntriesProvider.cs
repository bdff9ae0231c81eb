/*
 * Contract for getting YouTube video entries for a track, given a result count and a processing
 * count.
 */
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    public interface IYoutubeVideoEntriesProvider
    {
        #region Methods

        /// <summary>
        /// Gets the entries by track search
        /// </summary>
        YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount);

        #endregion
    }
}
