/*
 * A search context over download history that adds the storage and a direct history search
 * controller.
 */
using SolraVio.Downloader.Logic.History;
using SolraVio.Downloader.Logic.Search;

namespace SolraVio.Downloader.UI.Contexts
{
    public interface IHistoryContext : ISearchContext
    {
        IHistoryStorage HistoryStorage { get; }
        DirectHistorySearchController DirectHistorySearchController { get; }
    }
}
