/*
 * Runs a background loop that wakes every ten seconds and syncs the local PlaylistStorage with the
 * remote playlist storage when the remote has changed since the last pass or local actions are
 * pending. A pass locks the remote storage if it is lockable, gives playlists and tracks without
 * an id a fresh Guid plus an add action in the log, pulls remote differences into the local
 * storage, then pushes the logged local actions to the remote side. Incoming actions are merged
 * against the action log before they are applied, and the StorageController, which was handed the
 * same log, is disabled while they run. Start and Stop drive the worker thread through a
 * ManualResetEvent, and failures go to Trace and the OnError event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SolraVio.Clock;
using SolraVio.PlaylistSync.LocalWrappers;
using SolraVio.PlaylistSync.RemoteObjects;
using SolraVio.PlaylistSync.RemotePlaylists;
using SolraVio.PlaylistSync.SyncLogic.Actions;
using SolraVio.PlaylistSync.SyncLogic.Diff;
using SolraVio.PlaylistSync.SyncLogic.PlaylistActions;
using SolraVio.Playback.Playlists;

namespace SolraVio.PlaylistSync.SyncLogic
{
    public class SyncController : INotifyPropertyChanged
    {
        #region Event handlers

        public delegate void SyncStartedEventHandler(object sender, Object syncObject);
        /// <summary>
        /// Raised on the worker thread before remote changes are applied; the object is the local
        /// storage wrapper, or the playlist wrapper, which is null when the destination playlist is
        /// not a LocalPlaylistWrapper.
        /// </summary>
        public event SyncStartedEventHandler SyncStartedEvent;

        public delegate void SyncCompletedEventHandler(object sender, Object syncObject);
        /// <summary>
        /// Raised from a finally block after remote changes are applied, so it fires even when an
        /// action threw; it receives the same object as the started event.
        /// </summary>
        public event SyncCompletedEventHandler SyncCompletedEvent;

        public delegate void OnErrorEventHandler(object sender, Exception exception);

        /// <summary>
        /// Raised on the worker thread with any exception that escapes a pass; the loop keeps
        /// running afterwards.
        /// </summary>
        public event OnErrorEventHandler OnError;

        #endregion

        #region Constants

        /// <summary>
        /// Milliseconds the worker waits between passes, used as the timeout of its wait on the
        /// cancellation event, so 10000 gives one check every ten seconds.
        /// </summary>
        private const Int32 SyncTimeInterval = 10000;

        #endregion

        #region Class members

        private PlaylistStorage _localStorage;
        private IRemoteStorage _remoteStorage;
        /// <summary>
        /// Signalled by Stop to wake the worker; the worker resets it before exiting so that the
        /// next worker again waits the full interval.
        /// </summary>
        private ManualResetEvent _cancelled;
        /// <summary>
        /// Set by Stop and cleared by Start; checked after a timeout so no new pass begins once
        /// Stop has been called.
        /// </summary>
        private bool _isCancellation;
        private Thread _syncControllerThread;
        private StorageController _storageController;
        private LocalStorageWrapper _localStorageWrapper;
        /// <summary>
        /// Starts at the default DateTime, so the first pass is skipped only if the remote reports
        /// that same minimal time and no local actions are pending.
        /// </summary>
        private DateTime _lastSyncTime = new DateTime();
        private DiffSearcher _differenceSearcher;
        private ActionLog _actionLog;
        private IRemotePlaylistsService _remotePlaylistSyncService;

        #endregion
        
        #region Constructors

        public SyncController(PlaylistStorage localStorage, IRemotePlaylistsService remotePlaylistSyncService)
        {
            if (localStorage == null)
            {
                throw new ArgumentNullException("localStorage");
            }
            if (remotePlaylistSyncService == null) throw new ArgumentNullException("remotePlaylistSyncService");
            _differenceSearcher = new DiffSearcher();
            _remotePlaylistSyncService = remotePlaylistSyncService;
            LocalStorage = localStorage;
            RemoteStorage = remotePlaylistSyncService.RemotePlaylistStorage;
            // Ids pair local and remote copies, the storages too: playlist-level actions name the
            // local storage as their container and must find the remote one under that id.
            LocalStorage.Id = RemoteStorage.Id;
            // The StorageController is given this same log instance, which Sync both merges
            // incoming actions against and drains when pushing.
            _actionLog = new ActionLog(null);
            _storageController = new StorageController(LocalStorage, _actionLog);
            _localStorageWrapper = new LocalStorageWrapper(LocalStorage);
            // Unsignalled until Stop is called.
            _cancelled = new ManualResetEvent(false);
        }

        #endregion

        #region Properties

        /// <summary>
        /// The setter raises PropertyChanged only when the reference actually changes; the other
        /// properties below follow the same pattern.
        /// </summary>
        public PlaylistStorage LocalStorage
        {
            get { return _localStorage; }
            private set
            {
                if (_localStorage == value)
                {
                    return;
                }
                _localStorage = value;
                NotifyPropertyChanged("LocalStorage");
            }
        }

        public IRemoteStorage RemoteStorage
        {
            get { return _remoteStorage; }
            private set
            {
                if (_remoteStorage == value)
                {
                    return;
                }
                _remoteStorage = value;
                NotifyPropertyChanged("RemoteStorage");
            }
        }

        /// <summary>
        /// Replacing this changes the log Sync merges against and drains; the StorageController was
        /// handed the instance created in the constructor.
        /// </summary>
        public ActionLog ActionLog
        {
            get { return _actionLog; }
            set
            {
                if (_actionLog == value)
                {
                    return;
                }
                _actionLog = value;
                NotifyPropertyChanged("ActionLog");
            }
        }

        /// <summary>
        /// Set by the worker from the DeltaClock after each pass that completes, and compared with
        /// the remote storage's LastModificationTime to decide whether a pass runs.
        /// </summary>
        public DateTime LastSyncTime
        {
            get { return _lastSyncTime; }
            set
            {
                if (_lastSyncTime == value)
                {
                    return;
                }
                _lastSyncTime = value;
                NotifyPropertyChanged("LastSyncTime");
            }
        }

        /// <summary>
        /// Set true by Start under _thisLock and false by the worker when it exits; Stop reads it
        /// without taking the lock.
        /// </summary>
        private bool IsRunning
        {
            get { return _isRunning; }
            set
            {
                if (_isRunning == value)
                {
                    return;
                }
                _isRunning = value;
                NotifyPropertyChanged("IsRunning");
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The lock keeps two concurrent calls from both starting a thread; it re-enables the
        /// StorageController that Stop disabled and clears the cancellation flag before the new
        /// worker starts.
        /// </summary>
        public void Start()
        {
            lock (_thisLock)
            {
                if (!IsRunning)
                {
                    _isCancellation = false;
                    _storageController.IsEnabled = true;
                    var task = new ThreadStart(SyncTaskHandler);
                    _syncControllerThread = new Thread(task);
                    _syncControllerThread.Start();
                    IsRunning = true;
                }
            }
        }

        /// <summary>
        /// Does not wait for the worker: it disables the StorageController, flags cancellation and
        /// signals the event, so a pass already in progress finishes and the worker exits at its
        /// next wait.
        /// </summary>
        public void Stop()
        {
            if (IsRunning)
            {
                _storageController.IsEnabled = false;
                _isCancellation = true;
                _cancelled.Set();
            }
        }

        private void SyncTaskHandler()
        {
            // The worker leaves only through the signalled wait, which marks it stopped, even when
            // Stop comes during a pass.
            while (true)
            {
                // WaitAny returns 0 when Stop has signalled the event, and WaitHandle.WaitTimeout
                // after SyncTimeInterval milliseconds with no signal.
                var eventFired = WaitHandle.WaitAny(new WaitHandle[] { _cancelled }, SyncTimeInterval);
                if (eventFired == 0)
                {
                    // Without the reset the manual event would stay signalled, and a worker
                    // started later would exit on its first wait.
                    _cancelled.Reset();
                    IsRunning = false;
                    return;
                }
                try
                {
                    if (eventFired == WaitHandle.WaitTimeout)
                    {
                        if (!_isCancellation)
                        {
                            // A pass is skipped when the remote has not changed since LastSyncTime
                            // and the StorageController's log is empty, for example remote time
                            // 12:00 with LastSyncTime 12:05 and no actions; continue goes straight
                            // back to the wait.
                            if (RemoteStorage.LastModificationTime <= LastSyncTime &&
                            ActionLogChecker.IsEmpty(_storageController.ActionLog))
                            {
                                Trace.WriteLine("Sync skipped: no modifications found");
                                continue;
                            }
                            Sync();
                            // Reached only when Sync returns normally; after an exception
                            // LastSyncTime keeps its old value for the next comparison.
                            LastSyncTime = GetTime();
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Errors are traced and reported but do not end the loop; the next attempt
                    // comes after another interval.
                    Trace.WriteLine(exception);
                    if (OnError != null)
                        OnError(this, exception);
                }
            }
            
        }

        /// <summary>
        /// Returns without any work when the remote modification time equals LastSyncTime.
        /// </summary>
        private void Sync()
        {
            if (RemoteStorage.LastModificationTime != LastSyncTime)
            {
                Trace.WriteLine("Sync started");
                try
                {
                    // The remote storage stays locked for the whole pass when it supports locking;
                    // the finally below casts again and unlocks it.
                    var lockable = RemoteStorage as ILockableObject;
                    if (lockable != null)
                    {
                        lockable.Lock();
                    }
                    // Ids are assigned first so new local objects carry Guids and add actions
                    // before the diff pairs local and remote objects by id; the remote changes are
                    // pulled before the log is pushed.
                    GenerateActionsForNonVersionedObjects(LocalStorage.Playlists);
                    TryAppendRemoteStorageActions();
                    TryAppendLocalStorageActions();
                }
                catch (Exception exception)
                {
                    Trace.WriteLine(exception);
                    // Rethrown after tracing so the worker's handler reports it through OnError;
                    // the finally still unlocks the remote storage.
                    throw;
                }
                finally
                {
                    var lockable = RemoteStorage as ILockableObject;
                    if (lockable != null)
                    {
                        lockable.Unlock();
                    }
                    Trace.WriteLine("Sync ended");
                }
            }
        }

        /// <summary>
        /// Gives each playlist and track whose Id is Guid.Empty a new Guid and logs an AddAction
        /// for it, naming the local storage or the track's playlist as the container; a playlist
        /// that has just received an id passes that new id to its tracks' actions.
        /// </summary>
        private void GenerateActionsForNonVersionedObjects(IEnumerable<Playlist> playlists)
        {
            Trace.WriteLine("GenerateActionsForNonVersionedObjects");
            foreach (Playlist playlist in playlists)
            {
                if (playlist.Id == Guid.Empty)
                {
                    playlist.Id = Guid.NewGuid();
                    var action = new AddAction(LocalStorage.Id, playlist.Id, GetTime());
                    _actionLog.AppendAction(action);
                }
                foreach (PlaylistTrack track in playlist.Tracks)
                {
                    if (track.Id == Guid.Empty)
                    {
                        track.Id = Guid.NewGuid();
                        var tooltipAction = new AddAction(track.Playlist.Id, track.Id, GetTime());
                        _actionLog.AppendAction(tooltipAction);
                    }
                }
            }
        }

        /// <summary>
        /// Pulls storage-level differences from the remote into the local storage, then does the
        /// same for the tracks of each playlist that exists on both sides.
        /// </summary>
        private void TryAppendRemoteStorageActions()
        {
            Trace.WriteLine("TryAppendRemoteStorageActions");
            IEnumerable<IAction> actions = _differenceSearcher.GetStorageContentActions(_localStorageWrapper, RemoteStorage);
            // MoveNext on a fresh enumerator tests for at least one action without building a
            // list; the sequence is enumerated again below.
            if (actions != null && actions.GetEnumerator().MoveNext())
            {
                try
                {
                    if (SyncStartedEvent != null)
                        SyncStartedEvent(this, _localStorageWrapper);
                    // The local storage wrapper is locked and change tracking is off until the
                    // finally, which undoes both and raises the completed event.
                    _localStorageWrapper.Lock();
                    _storageController.IsEnabled = false;
                    List<IAction> actionsToUpdate = new List<IAction>();
                    foreach (IAction action in actions)
                    {
                        // Each incoming action is merged against the local log; only actions for
                        // which MergeAction returns non-null are applied, and the incoming action
                        // is kept, not the returned one.
                        IAction mergeResult = _actionLog.MergeAction(action);
                        if (mergeResult != null)
                        {
                            actionsToUpdate.Add(action);
                        }
                    }

                    // Direction for the pull: the remote service is the Source and the local
                    // storage the Destination.
                    var context = new PlaylistSyncContext()
                    {
                        Destination = new LocalStoragePlaylistSyncService(LocalStorage),
                        Source = _remotePlaylistSyncService
                    };

                    foreach (var action in actionsToUpdate)
                    {
                        try
                        {
                            action.Execute(context);
                        }
                        catch (Exception exception)
                        {
                            Trace.WriteLine(exception);
                            // The first failing action stops the rest; the finally still unlocks,
                            // re-enables tracking and raises the completed event.
                            throw;
                        }
                    }
                }
                finally 
                {
                    _localStorageWrapper.Unlock();
                    _storageController.IsEnabled = true;
                    if (SyncCompletedEvent != null)
                        SyncCompletedEvent(this, _localStorageWrapper);
                }
            }
            // Runs whether or not storage-level actions existed, and only for remote playlists
            // that have a local copy with the same id.
            foreach (IRemotePlaylist remotePlaylist in RemoteStorage.GetItems())
            {
                var query = new ObjectQuery(_localStorageWrapper);
                var coupledRemoteList = query.QueryObject(remotePlaylist.Id) as IRemotePlaylist;
                if (coupledRemoteList == null)
                    continue;
                TryAppendRemoteplaylistActions(coupledRemoteList, remotePlaylist);
            }
        }

        /// <summary>
        /// Same steps as the storage-level pull, applied to the tracks of one paired playlist; when
        /// the destination is not a LocalPlaylistWrapper, no lock is taken and the events receive
        /// null.
        /// </summary>
        private void TryAppendRemoteplaylistActions(IRemotePlaylist destinationPlaylist, IRemotePlaylist sourcePlaylist)
        {
            IEnumerable<IAction> actions = _differenceSearcher.GetPlaylistContentActions(destinationPlaylist, sourcePlaylist);
            if (actions != null && actions.GetEnumerator().MoveNext())
            {
                try
                {
                    var playlistWrapper = destinationPlaylist as LocalPlaylistWrapper;
                    if (SyncStartedEvent != null)
                        SyncStartedEvent(this, playlistWrapper);
                    if (playlistWrapper != null)
                    {
                        playlistWrapper.Lock();
                    }
                    _storageController.IsEnabled = false;
                    List<IAction> actionsToUpdate = new List<IAction>();
                    foreach (IAction action in actions)
                    {
                        IAction mergeResult = _actionLog.MergeAction(action);
                        if (mergeResult != null)
                        {
                            actionsToUpdate.Add(action);
                        }
                    }

                    var context = new PlaylistSyncContext()
                    {
                        Destination = new LocalStoragePlaylistSyncService(LocalStorage),
                        Source = _remotePlaylistSyncService
                    };

                    foreach (var action in actionsToUpdate)
                    {
                        try
                        {
                            action.Execute(context);
                        }
                        catch (Exception exception)
                        {
                            Trace.WriteLine(exception);
                            throw;
                        }
                    }
                }
                finally 
                {
                    var playlistWrapper = destinationPlaylist as LocalPlaylistWrapper;
                    if (playlistWrapper != null)
                    {
                        playlistWrapper.Unlock();
                    }
                    _storageController.IsEnabled = true;
                    if (SyncCompletedEvent != null)
                        SyncCompletedEvent(this, playlistWrapper);
                }
            }
        }

        /// <summary>
        /// Pushes the logged actions with the local storage as the Source and the remote service as
        /// the Destination.
        /// </summary>
        private void TryAppendLocalStorageActions()
        {
            Trace.WriteLine("TryAppendLocalStorageActions");
            var context = new PlaylistSyncContext()
            {
                Destination = _remotePlaylistSyncService,
                Source = new LocalStoragePlaylistSyncService(LocalStorage)
            };
            
            // Copied with ToList because successful actions are removed from the log inside the
            // loop.
            var actions = _actionLog.Actions.ToList();
            foreach (var action in actions)
            {
                try
                {
                    // An action leaves the log only after Execute succeeds; a failed action is
                    // traced, stays in the log for the next pass, and the loop moves on.
                    action.Execute(context);
                    _actionLog.RemoveAction(action);
                }
                catch (Exception exception)
                {
                    Trace.WriteLine(exception);
                }
            }
        }

        #endregion

        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on whichever thread set the property, which for LastSyncTime and for IsRunning
        /// turning false is the worker thread.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        /// <summary>
        /// Used for action timestamps and LastSyncTime; returns the DateTime property of the value
        /// DeltaClock.Instance gives.
        /// </summary>
        private DateTime GetTime()
        {
            return DeltaClock.Instance.GetCurrentDateTime().DateTime;
        }

        /// <summary>
        /// Guards only the check and thread creation in Start.
        /// </summary>
        private object _thisLock = new object();
        private bool _isRunning;
    }
}
