using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.Logic.Search.Requests;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.YoutubeContentSearcher.InfoSearcher;

namespace SolraVio.Downloader.UI.Search
{
    /// <summary>
    /// Makes the info searcher for a request of the live search: the track of a YouTube video page
    /// for a YouTube URL, the web search for every other request. It is built while the application
    /// context is still being built, so it keeps the context and reads nothing from it when built.
    /// </summary>
    public class InfoSearcherContextDependedFactory : IInfoSearcherFactory
    {
        #region Fields

        private readonly IApplicationContext _applicationContext;
        private readonly IInfoSearcherFactory _webInfoSearcherFactory;

        #endregion

        #region Constructors

        /// <summary>
        /// A factory for the searches of the given application context.
        /// </summary>
        public InfoSearcherContextDependedFactory(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;
            _webInfoSearcherFactory = new InfoSearcherFactoryWeb();
        }

        #endregion

        #region IInfoSearcherFactory Members

        /// <summary>
        /// A new searcher for the request.
        /// </summary>
        public IInfoSearcher Create(SearchRequest searchRequest)
        {
            if (searchRequest is YoutubeUrlSearchRequest)
            {
                return new YoutubeUrlInfoSearcher(new YoutubeUrlTrackInfoLastFmProvider(new LastFmRequestGenerator()));
            }

            return _webInfoSearcherFactory.Create(searchRequest);
        }

        #endregion
    }
}
