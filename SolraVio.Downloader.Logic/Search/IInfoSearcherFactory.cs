using SolraVio.Downloader.Logic.Search.Requests;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.Search
{
    /// <summary>
    /// Produces info searchers 
    /// </summary>
    public interface IInfoSearcherFactory
    {
        /// <summary>
        /// Create searcher for specified request
        /// </summary>
        /// <param name="searchRequest">request which will be proceeded</param>
        /// <returns>searcher</returns>
        IInfoSearcher Create(SearchRequest searchRequest);
    }
}
