/*
 * Gives every Create call a new HistoryInfoSearcher over the single storage passed at
 * construction; the search request is not read, so every request gets the same kind of searcher.
 */
using SolraVio.Downloader.Logic.Search.Requests;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.Search
{
    /// <summary>
    ///     Factory for history search constructing
    /// </summary>
    public class InfoSearcherFactoryHistory : IInfoSearcherFactory
    {
        private readonly History.IHistoryStorage _storage;

        public InfoSearcherFactoryHistory(History.IHistoryStorage storage)
        {
            _storage = storage;
        }

        public IInfoSearcher Create(SearchRequest searchRequest)
        {
            return new History.HistoryInfoSearcher(_storage);
        }
    }
}
