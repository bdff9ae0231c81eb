using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.Search
{
    /// <summary>
    /// Produces content searchers
    /// </summary>
    public interface IContentSearcherFactory
    {
        /// <summary>
        /// Each call yields a new searcher, so concurrent searches need not share state.
        /// </summary>
        IContentSearcher Create();
    }
}
