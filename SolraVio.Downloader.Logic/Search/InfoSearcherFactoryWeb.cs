using SolraVio.Downloader.Logic.Search.Requests;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.Search
{
    /// <summary>
    ///     Creates instances of AdvancedLastFmInfoSearcher for web system search
    /// </summary>
    public class InfoSearcherFactoryWeb : IInfoSearcherFactory
    {
        #region Public Methods

        /// <summary>
        ///     Creates an instance of AdvancedLastFmInfoSearcher for web system search
        /// </summary>
        /// <param name="searchRequest">Search request to create searcher to </param>
        /// <returns>Valid AdvancedLastFmInfoSearcher instance for corresponded request</returns>
        public IInfoSearcher Create(SearchRequest searchRequest)
        {
            // Each request gets a new searcher with its own request generator, so no search state
            // carries over between requests.
            return new AdvancedLastFmInfoSearcher(new LastFmRequestGenerator());
        }

        #endregion
    }
}
