/*
 * Queues tracks and runs content searchers over them, at most a fixed number at a time, taking
 * each next track from the head of a list. Enqueue puts tracks at the tail or, when urgent, at the
 * head, and then StartNextTasks creates searchers from the factory while the controller is enabled
 * and slots are free. A searcher's completion, error or cancellation detaches its handlers, drops
 * it from the active list, raises the matching controller event and starts further tasks. The
 * queue is guarded by _trackRemoveLock and the active searchers by _startNextTaskLock; where locks
 * nest they are taken as _startNextTaskLock, _trackRemoveLock, _highestPriorityItemLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolraVio.Downloader.Logic.Annotations;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.Logic.Search
{
    public class ContentLoadController : IContentLoadController
    {
        #region Private variables

        private bool _isEnabled;
        private List<ITrack> _tracksQueue;
        private readonly IContentSearcherFactory _contentSearcherFactory;
        private readonly object _trackRemoveLock;
        private readonly object _highestPriorityItemLock;
        private readonly object _startNextTaskLock;
        /// <summary>
        /// True while the head of the queue is a track inserted with highest priority; taking,
        /// removing or clearing the head resets it.
        /// </summary>
        private bool _hasHighestPriorityItem;
        /// <summary>
        /// With zero or less, StartNextTasks never starts a searcher.
        /// </summary>
        private readonly int _maxActiveSearchersCount;
        /// <summary>
        /// Searchers that were started and not yet finalized; its count is the number of busy
        /// slots.
        /// </summary>
        private readonly LinkedList<IContentSearcher> _activeContentSearchers;

        #endregion

        public ContentLoadController(IContentSearcherFactory contentSearcherFactory, int maxActiveSearchersCount)
        {
            if (contentSearcherFactory == null)
            {
                throw new ArgumentNullException("contentSearcherFactory");
            }
            _maxActiveSearchersCount = maxActiveSearchersCount;
            _trackRemoveLock = new object();
            _highestPriorityItemLock = new object();
            _startNextTaskLock = new object();
            _contentSearcherFactory = contentSearcherFactory;
            _tracksQueue = new List<ITrack>();
            _activeContentSearchers = new LinkedList<IContentSearcher>();
        }

        /// <summary>
        /// Setting the current value again does nothing. Enabling starts queued tracks; disabling
        /// only stops new starts and leaves running searchers alone.
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (value == _isEnabled)
                {
                    return;
                }
                _isEnabled = value;
                StartNextTasks();
            }
        }

        /// <summary>
        /// When true, a new urgent track replaces an urgent track still waiting at the head instead
        /// of stacking in front of it.
        /// </summary>
        public bool KeepSingleHighestPriorityTrack { get; set; }

        /// <summary>
        /// Gets current tracks queue.
        /// </summary>
        public IEnumerable<ITrack> TracksQueue
        {
            // Returns the live list without a lock or copy, so its contents change as tracks are
            // queued and started.
            get { return _tracksQueue; }
        }

        #region Public methods

        /// <summary>
        /// Example: queue [A, B]; Enqueue(C) gives [A, B, C]; Enqueue(U, true) gives [U, A, B, C];
        /// then Enqueue(V, true) with KeepSingleHighestPriorityTrack gives [V, A, B, C] and raises
        /// TrackDequeued for U.
        /// </summary>
        public void Enqueue(ITrack track, bool highestPriority = false)
        {
            if (track == null)
            {
                throw new ArgumentNullException("track");
            }
            if (!highestPriority)
            {
                lock (_trackRemoveLock)
                {
                    _tracksQueue.Add(track);
                }
            }
            else
            {
                ITrack droppedTrack = null;
                lock (_trackRemoveLock)
                lock (_highestPriorityItemLock)
                {
                    if (_hasHighestPriorityItem && KeepSingleHighestPriorityTrack)
                    {
                        // With a single urgent track kept, the previous urgent track still at the
                        // head is dropped and reported as dequeued once the locks are released.
                        droppedTrack = _tracksQueue[0];
                        _tracksQueue.RemoveAt(0);
                    }
                    // Without KeepSingleHighestPriorityTrack, each urgent track goes ahead of
                    // earlier urgent ones, so the newest runs first.
                    _tracksQueue.Insert(0, track);
                    _hasHighestPriorityItem = true;
                }
                if (droppedTrack != null)
                {
                    EventsHelper.Raise(TrackDequeued, droppedTrack);
                }
            }
            // Runs for both branches, so a free slot takes the new head at once.
            StartNextTasks();
        }

        public void Remove(ITrack track)
        {
            if (track == null)
            {
                throw new ArgumentNullException("track");
            }
            lock (_trackRemoveLock)
            {
                // Clearing the flag when the head leaves keeps a later urgent enqueue from
                // dropping an ordinary track that moved up to the head.
                if (_tracksQueue.Count > 0 && _tracksQueue[0] == track)
                {
                    _hasHighestPriorityItem = false;
                }
                _tracksQueue.Remove(track);
            }
            // Raised even when the track was not in the queue.
            EventsHelper.Raise(TrackDequeued, track);
        }

        public void Clear()
        {
            ITrack[] dequeuedTracks;
            lock (_trackRemoveLock)
            {
                // The snapshot lets the events be raised after the lock is released, so handlers
                // can call back into the controller.
                dequeuedTracks = _tracksQueue.ToArray();
                _tracksQueue.Clear();
                _hasHighestPriorityItem = false;
            }
            foreach (var dequeuedTrack in dequeuedTracks)
            {
                EventsHelper.Raise(TrackDequeued, dequeuedTrack);
            }
        }

        /// <summary>
        /// Unlike Clear, raises no TrackDequeued for the discarded tracks.
        /// </summary>
        public void CancellAll()
        {
            lock (_trackRemoveLock)
            {
                _tracksQueue.Clear();
                _hasHighestPriorityItem = false;
            }
            lock (_startNextTaskLock)
            {
                // The array copy keeps the loop valid if a searcher's Stop ends in
                // FinalizeContentSearcher removing it from the list on the same thread.
                var activeSearchers = _activeContentSearchers.ToArray();
                foreach (var activeSearcher in activeSearchers)
                {
                    activeSearcher.Stop();
                }
                _activeContentSearchers.Clear();
            }
        }

        #region Events

        public event GenericEventHandler<ITrack, IEnumerable<IContentInfo>> ContentInfoLoaded;
        public event GenericEventHandler<ITrack> TrackDequeued;
        public event GenericEventHandler<ITrack, Exception> TrackLoadingErrorOccurred;

        #endregion

        #endregion

        private void StartNextTasks()
        {
            // While disabled, queued tracks wait until IsEnabled is set again.
            if (!IsEnabled)
            {
                return;
            }
            lock (_startNextTaskLock)
            {
                // Counts from the busy slots up to the maximum; with a maximum of 3, one active
                // searcher and four queued tracks, two searchers start. The queue count is read
                // unlocked, so the head is checked again under the lock.
                for (var activeTasksCount = _activeContentSearchers.Count; activeTasksCount < _maxActiveSearchersCount && _tracksQueue.Count > 0; activeTasksCount++)
                {
                    ITrack track;
                    lock (_trackRemoveLock)
                    {
                        track = _tracksQueue.FirstOrDefault();
                        if (track != null)
                        {
                            lock (_highestPriorityItemLock)
                            {
                                // Taking the head always clears the flag, since an urgent track
                                // can only sit at the head.
                                _hasHighestPriorityItem = false;
                                _tracksQueue.Remove(track);
                            }
                        }
                        else
                        {
                            break;
                        }
                    }

                    var searcher = _contentSearcherFactory.Create();
                    searcher.Completed += OnContentSearcherCompleted;
                    searcher.ErrorOccured += OnContentSearcherErrorOccured;
                    searcher.Cancelled += OnContentSearcherCancelled;
                    // Added before Start so a searcher that finishes inside Start is still found
                    // and finalized.
                    _activeContentSearchers.AddLast(searcher);
                    searcher.Start(track);
                }
            }
        }

        /// <summary>
        /// The Contains check turns a repeated call, a null sender or a searcher already cleared by
        /// CancellAll into a no-op.
        /// </summary>
        private void FinalizeContentSearcher([CanBeNull] IContentSearcher searcher)
        {
            lock (_startNextTaskLock)
            {
                if (searcher != null && _activeContentSearchers.Contains(searcher))
                {
                    searcher.Completed -= OnContentSearcherCompleted;
                    searcher.ErrorOccured -= OnContentSearcherErrorOccured;
                    searcher.Cancelled -= OnContentSearcherCancelled;
                    _activeContentSearchers.Remove(searcher);
                }
            }
        }

        #region Events handling

        private void OnContentSearcherCompleted(IContentSearcher sender, ITrack track, IEnumerable<IContentInfo> contentInfoVersions)
        {
            FinalizeContentSearcher(sender);
            if (contentInfoVersions != null)
            {
                // Runs the result sequence once before ContentInfoLoaded handlers receive it.
                contentInfoVersions.Count(); //enumerate...
            }
            EventsHelper.Raise(ContentInfoLoaded, track, contentInfoVersions);
            StartNextTasks();
        }

        private void OnContentSearcherErrorOccured(IContentSearcher sender, Exception exception, ITrack track)
        {
            FinalizeContentSearcher(sender);
            EventsHelper.Raise(TrackLoadingErrorOccurred, track, exception);
            StartNextTasks();
        }

        private void OnContentSearcherCancelled(object sender, EventArgs eventArgs)
        {
            // A sender that is not an IContentSearcher is not finalized, but further tasks are
            // still started.
            FinalizeContentSearcher(sender as IContentSearcher);
            StartNextTasks();
        }

        #endregion
    }
}
