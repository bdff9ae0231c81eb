/*
 * Looks up stored content for a track synchronously and reports it through events, answering from
 * local history instead of a remote source. Start runs entirely on the calling thread under _lock:
 * it asks the storage for a match, wraps any hit in a list of zero or one item and raises
 * Completed, or on an exception calls Stop and then raises ErrorOccured. Because every event is
 * raised while _lock is held, handlers run on the caller's thread before Start returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.History
{
    internal class HistoryContentSearcher : IContentSearcher
    {
        /// <summary>
        /// Serializes Start and Stop so the IsSearching check and the flag change cannot
        /// interleave.
        /// </summary>
        private readonly object _lock = new object();
        private IHistoryStorage _storage;
        private bool _isSearching;

        public HistoryContentSearcher(IHistoryStorage storage)
        {
            if (storage == null)
            {
                throw new ArgumentNullException("storage");
            }

            _storage = storage;
        }

        public bool IsSearching
        {
            get { return _isSearching; }
            private set
            {
                if (_isSearching == value)
                {
                    return;
                }

                _isSearching = value;
            }
        }

        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;
        public event EventHandler Cancelled;

        public void Start(ITrack track)
        {
            lock (_lock)
            {
                if (IsSearching)
                {
                    throw new InvalidOperationException("HistoryContentSearcher IsSearching");
                }

                IsSearching = true;
                try
                {
                    var info = _storage.Find(track);

                    var result = new List<IContentInfo>();
                    if (info != null)
                    {
                        result.Add(info);
                    }

                    // Cleared before notifying so a Completed handler can call Start again without
                    // hitting the IsSearching guard; the lock is reentrant on the same thread.
                    IsSearching = false;
                    NotifyCompleted(result, track);
                }
                catch (Exception exception)
                {
                    // Stop clears the flag and raises Cancelled, so listeners see Cancelled before
                    // ErrorOccured for the same failure.
                    Stop();
                    NotifyErrorOccured(exception, track);
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                IsSearching = false;
                NotifyCancelled();
            }
        }

        private void NotifyCompleted(IEnumerable<IContentInfo> result, ITrack track)
        {
            if (Completed != null)
            {
                foreach (var info in result)
                {
                    Trace.WriteLine("HistoryContentSearcher found");
                }

                Completed(this, track, result);
            }
        }

        private void NotifyCancelled()
        {
            if (Cancelled != null)
            {
                Cancelled(this, null);
            }
        }

        private void NotifyErrorOccured(Exception exception, ITrack track)
        {
            if (ErrorOccured != null)
            {
                ErrorOccured(this, exception, track);
            }
        }
    }
}
