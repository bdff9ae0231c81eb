using System.Collections.ObjectModel;
using SolraVio.Downloader.Logic.Threading.AsyncTasks;

namespace SolraVio.Downloader.Logic.Suggestions.Base
{
    /// <summary>
    /// Runs as an async task; Suggestions is refilled on every run.
    /// </summary>
    public interface ISuggestor : IAsyncTask
    {
        /// <summary>
        /// some query to search suggestions by
        /// </summary>
        string Query { get; set; }

        /// <summary>
        /// result suggestions
        /// </summary>
        ObservableCollection<Suggestion> Suggestions { get; }

        /// <summary>
        /// force suggestor to update suggestions by specified query
        /// </summary>
        void UpdateSuggestions(string query);
    }
}
