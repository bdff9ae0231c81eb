/*
 * Holds the tracks one history search finds, in an observable collection that listeners can watch
 * as items are added.
 */
using System.Collections.ObjectModel;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.History
{
    internal class HistorySearchResult : ISearchResult
    {
        public HistorySearchResult()
        {
            Results = new ObservableCollection<ITrack>();
        }

        public ObservableCollection<ITrack> Results { get; private set; }
    }
}
