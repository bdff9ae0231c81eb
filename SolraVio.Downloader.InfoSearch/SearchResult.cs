/*
 * Holds one search's state: an observable Results collection, a plain CachedTracks list and a
 * settable NextSearchIndex starting at zero.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.InfoSearch
{
    public class SearchResult : ISearchResult
    {
        public SearchResult()
        {
            Results = new ObservableCollection<ITrack>();
            CachedTracks = new List<ITrack>();
        }

        /// <summary>
        /// The private setter keeps this collection fixed, so callers change its contents rather
        /// than replacing it.
        /// </summary>
        public ObservableCollection<ITrack> Results { get; private set; }

        public List<ITrack> CachedTracks { get; private set; }

        public int NextSearchIndex { get; set; }
    }
}
