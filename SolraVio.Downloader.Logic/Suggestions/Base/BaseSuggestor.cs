using System;
using System.Collections.ObjectModel;
using System.Threading;
using SolraVio.Downloader.Logic.Threading.AsyncTasks;
using SolraVio.Miscellaneous.Tools;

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

        /// <summary>
        /// Throws when there is no query to search by or no collection to fill.
        /// </summary>
        protected void CheckPreconditions(string query) {
            if (string.IsNullOrEmpty(query)) {
                throw new InvalidOperationException("Query should be non-empty string");
            }

            if (Suggestions == null) {
                throw new InvalidOperationException("Suggestions should be valid allocated collection");
            }
        }

        /// <summary>
        /// Downloads the text of the address as a browser would ask for it; the token cancels the
        /// download.
        /// </summary>
        protected string GetWebData(CancellationToken cancellationToken, string uri) {
            var context = new WebHelper.WebContext {
                    Cancellation = cancellationToken,
                    UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.43 Safari/537.31"
            };

            return WebHelper.GetAllWebContentAsText(uri, context);
        }

        /// <summary>
        /// Ends the run as cancelled once the token is signalled.
        /// </summary>
        protected void CheckCancellation(CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
