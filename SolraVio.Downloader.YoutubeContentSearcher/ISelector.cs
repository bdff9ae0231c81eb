/*
 * Contract for picking one YouTube entry against a standard entry, reporting how many entries were
 * analyzed.
 */
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using System.ComponentModel;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    public interface ISelector : INotifyPropertyChanged
    {
        #region Methods

        YoutubeVideoEntry Select(IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeVideoEntries);

        #endregion

        #region Properties

        int EntriesAnalyzed { get; }

        #endregion
    }
}
