using System;
using System.Collections.ObjectModel;
using SolraVio.Downloader.Logic.Threading.AsyncTasks;

namespace SolraVio.Downloader.Logic.Suggestions.Base {
    public abstract class BaseSuggestor : BaseRestartableAsyncTask, ISuggestor {
        protected BaseSuggestor() {
            Suggestions = new ObservableCollection<Suggestion>();
        }

        public string Query { get; set; }

        public ObservableCollection<Suggestion> Suggestions { get; protected set; }

        public virtual void UpdateSuggestions(string query) {
            // One leading '#' is stripped; "#rock" becomes "rock". A query starting with "##" is
            // kept as it is.
            if (query.StartsWith("#") && !query.StartsWith("##")) {
                query = query.TrimStart(new[] {'#'});
            }

            Query = query;
            // Restartable: while a run is in progress this call cancels it and queues a new run
            // with the latest Query.
            Execute();
        }
    }
}
