using System;
using System.Collections.Generic;
using System.Linq;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.UI.Tools
{
    /// <summary>
    /// One content searcher over several: Start runs them all for the track, and when the last has
    /// ended, Completed gives the contents they found together, best rank first. The search fails
    /// only when no searcher found anything and one of them failed.
    /// </summary>
    public class ContentSearchAggregator : IContentSearcher
    {
        #region Fields

        private readonly List<IContentSearcher> _contentSearchers;
        private readonly List<IContentInfo> _contentInfos = new List<IContentInfo>();
        private readonly object _lock = new object();
        private ITrack _track;
        private Exception _exception;
        private int _runningCount;

        #endregion

        #region Constructors

        /// <summary>
        /// An aggregator over the given searchers.
        /// </summary>
        public ContentSearchAggregator(IEnumerable<IContentSearcher> contentSearchers)
        {
            if (contentSearchers == null)
            {
                throw new ArgumentNullException("contentSearchers");
            }

            _contentSearchers = contentSearchers.ToList();
        }

        #endregion

        #region IContentSearcher Members

        /// <summary>
        /// True from Start until the outcome is raised.
        /// </summary>
        public bool IsSearching { get; private set; }

        /// <summary>
        /// Raised with the contents of all searchers, best rank first.
        /// </summary>
        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;

        /// <summary>
        /// Raised by Stop.
        /// </summary>
        public event EventHandler Cancelled;

        /// <summary>
        /// Raised with the last error when no searcher found anything and one of them failed.
        /// </summary>
        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

        /// <summary>
        /// Starts every searcher for the track.
        /// </summary>
        public void Start(ITrack track)
        {
            lock (_lock)
            {
                if (IsSearching)
                {
                    throw new InvalidOperationException("Search is already in progress");
                }

                _track = track;
                _exception = null;
                _contentInfos.Clear();
                _runningCount = _contentSearchers.Count;
                IsSearching = true;
                foreach (var contentSearcher in _contentSearchers)
                {
                    Attach(contentSearcher);
                }
            }

            if (_contentSearchers.Count == 0)
            {
                Finish();
                return;
            }

            foreach (var contentSearcher in _contentSearchers.ToArray())
            {
                contentSearcher.Start(track);
            }
        }

        /// <summary>
        /// Stops every searcher and raises Cancelled; what they raise afterwards is ignored.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!IsSearching)
                {
                    return;
                }

                IsSearching = false;
                foreach (var contentSearcher in _contentSearchers)
                {
                    Detach(contentSearcher);
                }
            }

            foreach (var contentSearcher in _contentSearchers)
            {
                contentSearcher.Stop();
            }

            EventsHelper.Raise(Cancelled, this, EventArgs.Empty);
        }

        #endregion

        #region Private methods

        private void Attach(IContentSearcher contentSearcher)
        {
            contentSearcher.Completed += OnContentSearcherCompleted;
            contentSearcher.ErrorOccured += OnContentSearcherErrorOccured;
            contentSearcher.Cancelled += OnContentSearcherCancelled;
        }

        private void Detach(IContentSearcher contentSearcher)
        {
            contentSearcher.Completed -= OnContentSearcherCompleted;
            contentSearcher.ErrorOccured -= OnContentSearcherErrorOccured;
            contentSearcher.Cancelled -= OnContentSearcherCancelled;
        }

        private void OnContentSearcherCompleted(IContentSearcher contentSearcher, ITrack track, IEnumerable<IContentInfo> contentInfos)
        {
            SearcherEnded(contentSearcher, contentInfos, null);
        }

        private void OnContentSearcherErrorOccured(IContentSearcher contentSearcher, Exception exception, ITrack track)
        {
            SearcherEnded(contentSearcher, null, exception);
        }

        private void OnContentSearcherCancelled(object sender, EventArgs e)
        {
            SearcherEnded(sender as IContentSearcher, null, null);
        }

        /// <summary>
        /// Counts a searcher as ended, keeping what it found or its error; the last one to end
        /// finishes the search.
        /// </summary>
        private void SearcherEnded(IContentSearcher contentSearcher, IEnumerable<IContentInfo> contentInfos, Exception exception)
        {
            lock (_lock)
            {
                if (contentSearcher == null || !IsSearching)
                {
                    return;
                }

                Detach(contentSearcher);
                if (contentInfos != null)
                {
                    _contentInfos.AddRange(contentInfos.Where(contentInfo => contentInfo != null));
                }
                if (exception != null)
                {
                    _exception = exception;
                }

                _runningCount--;
                if (_runningCount > 0)
                {
                    return;
                }
            }

            Finish();
        }

        private void Finish()
        {
            IContentInfo[] contentInfos;
            lock (_lock)
            {
                IsSearching = false;
                contentInfos = _contentInfos.OrderByDescending(contentInfo => contentInfo.Rank).ToArray();
            }

            if (contentInfos.Length == 0 && _exception != null)
            {
                EventsHelper.Raise(ErrorOccured, this, _exception, _track);
                return;
            }

            EventsHelper.Raise(Completed, this, _track, contentInfos);
        }

        #endregion
    }
}
