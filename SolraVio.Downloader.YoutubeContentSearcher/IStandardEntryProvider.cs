/*
 * Contract for turning a track into its standard reference entry.
 */
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    public interface IStandardEntryProvider
    {
        IStandardEntry GetEntry(ITrack track);
    }
}
