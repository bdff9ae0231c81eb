using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Playback.Base;
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;
using SolraVio.Miscellaneous.Tools.TaskManagement;

namespace SolraVio.Downloader.Logic.Playback
{
    /// <summary>
    /// Plays the playlist's current track. Content sources are looked up first, then the content
    /// player is initialized, as one two-step task session. IsInitialization is true while that
    /// session runs, and IsInitialized becomes true once the player reports ready. IsPlayed records
    /// that playback was requested, so it can be true before initialization ends and playback
    /// starts when initialization completes.
    /// </summary>
    public class TrackPlayer : ITrackPlayer
    {
        /// <summary>
        /// Both timeouts are in milliseconds: 30*1000 is 30 seconds.
        /// </summary>
        private const int ContentSearchTimeout = 30*1000;

        private const int PlayerInitializationTimeout = 30*1000;

        /// <summary>
        /// TrySkip increments before comparing, so failures 1 and 2 skip to another track and
        /// failure 3 gives up. Play and a successful start reset the count.
        /// </summary>
        private const int MaxSkipCount = 3;

        internal enum SkipDirection
        {
            Prev,

            Next
        }

        /// <summary>
        /// Only these player property changes are forwarded to this player's subscribers.
        /// IsInitialized and similar names are left out because this class raises its own state
        /// properties.
        /// </summary>
        private readonly string[] UnsupressingEventsName = new[]
            {
                "Duration",
                "Position",
                "IsFinished",
                "IsBuffering",
                "Downloaded",
                "Volume"
            };

        private readonly IContentPlayer _contentPlayer;
        private readonly IContentLoadController _contentLoadController;

        private Track _currentTrack;

        private IEnumerable<IContentInfo> _contentInfos;

        private bool _isInitialized;

        private bool _isInitialization;

        private bool _isPlayed;

        private bool _isRepeatMode;

        private readonly object _initializationLock;
        
        private readonly SessionManager _sessionManager;

        private ITaskManager _currentTaskManager;

        private IPlaylistIterator _playlistIterator;

        private SkipDirection _skipDirection = SkipDirection.Next;

        private int _skipCount = 0;

        private bool _isTerminating;

        public TrackPlayer(IContentPlayer contentPlayer, IContentLoadController contentLoadController)
        {
            if (contentPlayer == null)
            {
                throw new ArgumentNullException("contentPlayer");
            }

            if (contentLoadController == null)
            {
                throw new ArgumentNullException("contentLoadController");
            }

            _initializationLock = new object();
            _sessionManager = new SessionManager();
            _contentPlayer = contentPlayer;
            _contentPlayer.PropertyChanged += PlayerSelectorOnPropertyChanged;
            _contentPlayer.ErrorOccured += PlayerSelectorOnErrorOccured;
            _contentLoadController = contentLoadController;
            // With this default the iterator is never null unless set so. Next, Previous, Play and
            // the CurrentTrack setter dereference it without checks.
            PlaylistIterator = new DummyPlaylistIterator();
        }

        /// <summary>
        /// The selector wraps the given players and acts as the single content player.
        /// </summary>
        public TrackPlayer(Dictionary<object, IContentPlayer> players, IContentLoadController contentLoadController)
            : this(new PlayerSelector(players), contentLoadController)
        {
        }

        public IPlaylistIterator PlaylistIterator
        {
            get
            {
                return _playlistIterator;
            }

            set
            {
                if (_playlistIterator == value)
                {
                    return;
                }

                _playlistIterator = value;
                NotifyPropertyChanged("PlaylistIterator");
            }
        }

        public bool IsInitialization
        {
            get
            {
                return _isInitialization;
            }

            set
            {
                if (_isInitialization == value)
                {
                    return;
                }

                _isInitialization = value;
                NotifyPropertyChanged("IsInitialization");
            }
        }

        public bool IsInitialized
        {
            get
            {
                return _isInitialized;
            }

            set
            {
                if (_isInitialized == value)
                {
                    return;
                }

                _isInitialized = value;
                NotifyPropertyChanged("IsInitialized");
            }
        }

        public bool IsPlayed
        {
            get
            {
                return _isPlayed;
            }

            private set
            {
                if (_isPlayed == value)
                {
                    return;
                }

                _isPlayed = value;
                NotifyPropertyChanged("IsPlayed");
            }
        }

        public bool IsFinished
        {
            get
            {
                if (_currentTrack == null)
                {
                    return false;
                }

                return _contentPlayer.IsFinished;
            }
        }

        public bool IsBuffering
        {
            get
            {
                if (_currentTrack == null)
                {
                    return false;
                }

                return _contentPlayer.IsBuffering;
            }
        }

        public bool IsRepeatMode
        {
            get
            {
                return _isRepeatMode;
            }

            set
            {
                if (_isRepeatMode == value)
                {
                    return;
                }

                _isRepeatMode = value;
                NotifyPropertyChanged("IsRepeatMode");
            }
        }

        #region Player players

        public TimeSpan Position
        {
            get
            {
                if (_currentTrack == null)
                {
                    return TimeSpan.Zero;
                }

                return _contentPlayer.Position;
            }
        }

        public TimeSpan Duration
        {
            get
            {
                if (_currentTrack == null)
                {
                    return TimeSpan.Zero;
                }

                return _contentPlayer.Duration;
            }
        }

        public TimeSpan Downloaded
        {
            get
            {
                if (_currentTrack == null)
                {
                    return TimeSpan.Zero;
                }

                return _contentPlayer.Downloaded;
            }
        }

        public double Volume
        {
            get
            {
                return _contentPlayer.Volume;
            }

            set
            {
                _contentPlayer.Volume = value;
            }
        }

        #endregion

        #region Player methods

        /// <summary>
        /// While a session is initializing, Play only records the request, and the initialization
        /// handler starts the player when it finishes. Otherwise the skip state is reset, so a
        /// fresh Play gets the full skip allowance going forward.
        /// </summary>
        public void Play()
        {
            if (IsPlayed)
            {
                return;
            }

            if (IsInitialization)
            {
                IsPlayed = true;
                return;
            }

            _skipCount = 0;
            _skipDirection = SkipDirection.Next;

            // The default iterator returns null here, so nothing plays.
            if (CurrentTrack == null)
            {
                CurrentTrack = PlaylistIterator.GetNextTrack();
            }

            if (CurrentTrack != null)
            {
                DoPlay();
            }
        }

        public void Pause()
        {
            if (!IsPlayed)
            {
                return;
            }

            // During initialization, clearing IsPlayed is enough to keep the initialization
            // handler from starting playback.
            if (IsInitialized)
            {
                _contentPlayer.Pause();
            }

            IsPlayed = false;
        }

        public void Seek(TimeSpan position)
        {
            if (IsInitialized)
            {
                _contentPlayer.Seek(position);
            }
        }

        public void Stop()
        {
            if (IsInitialized)
            {
                _contentPlayer.Stop();
            }

            IsPlayed = false;
        }

        /// <summary>
        /// The current track is kept so it can be restarted. This does nothing unless a session is
        /// running.
        /// </summary>
        public void Cancel()
        {
            if (IsInitialization)
            {
                Reset(false);
            }
        }

        /// <summary>
        /// The direction is stored so that a track with unavailable content is skipped the same
        /// way. Setting CurrentTrack resets the previous session. When not playing, the new track
        /// is only initialized so it is ready to start.
        /// </summary>
        public void Next()
        {
            if (!PlaylistIterator.HasNextTrack)
            {
                return;
            }

            _skipDirection = SkipDirection.Next;
            if (IsPlayed)
            {
                CurrentTrack = PlaylistIterator.GetNextTrack();
                if (CurrentTrack != null) DoPlay();
            }
            else
            {
                CurrentTrack = PlaylistIterator.GetNextTrack();
                Initialize();
            }
        }

        public void Previous()
        {
            if (!PlaylistIterator.HasPreviousTrack)
            {
                return;
            }

            _skipDirection = SkipDirection.Prev;
            if (IsPlayed)
            {
                CurrentTrack = PlaylistIterator.GetPreviousTrack();
                if (CurrentTrack != null) DoPlay();
            }
            else
            {
                CurrentTrack = PlaylistIterator.GetPreviousTrack();
                Initialize();
            }
        }

        public void RestartCurrentTrack()
        {
            // Reset clears IsPlayed through Stop, so the flag is read first.
            var isPlayed = IsPlayed;
            Reset(false);
            if (isPlayed)
            {
                Play();
            }
            else
            {
                Initialize();
            }
        }

        #endregion

        public Track CurrentTrack
        {
            get
            {
                return _currentTrack;
            }

            set
            {
                // The reset and the swap run under the lock, so no Initialize can start between
                // them. Assigning the same track does nothing; RestartCurrentTrack reloads it.
                lock (_initializationLock)
                {
                    if (_currentTrack != value)
                    {
                        Reset();
                        _currentTrack = value;

                        PlaylistIterator.CurrentTrack = CurrentTrack;

                        NotifyPropertyChanged("CurrentTrack");
                    }
                }
            }
        }

        #region ITrackPlayer implementation

        public event GenericEventHandler<object, Exception> ErrorOccured;

        public event GenericEventHandler<object, IEnumerable<IContentInfo>> ContentInfoFound;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        public void Dispose()
        {
            // Set before cancelling so that a search ended by the cancellation does not skip to
            // another track.
            _isTerminating = true;
            _sessionManager.CancelSession();
        }

        private void NotifyPropertyChanged(string name)
        {
            var e = PropertyChanged;
            if (e != null)
            {
                e(this, new PropertyChangedEventArgs(name));
            }
        }

        private void NotifyErrorOccured(Exception exception)
        {
            EventsHelper.Raise(ErrorOccured, this, exception);
        }

        /// <summary>
        /// Called when a track has no content. It moves in the last navigation direction.
        /// </summary>
        private void TrySkip()
        {
            if (_isTerminating)
            {
                return;
            }

            _skipCount++;
            if (_skipCount < MaxSkipCount)
            {
                var track = CurrentTrack;
                switch (_skipDirection)
                {
                    case SkipDirection.Next:
                        Next();
                        break;
                    
                    case SkipDirection.Prev:
                        Previous();
                        break;
                }

                if (IsPlayed && CurrentTrack == track)
                {
                    DoPlay();
                }
            }
            else
            {
                // After the limit, the current track is cleared and null is pushed to the
                // iterator, so playback ends with no track selected.
                Reset();
                PlaylistIterator.CurrentTrack = CurrentTrack;

                NotifyPropertyChanged("CurrentTrack");
            }
        }

        private void NotifyOnContentFound(IEnumerable<IContentInfo> contentInfos)
        {
            EventsHelper.Raise(ContentInfoFound, this, contentInfos);
        }

        private void PlayerSelectorOnErrorOccured(Exception exception)
        {
            NotifyErrorOccured(new TrackPlayerException(TrackPlayerException.ErrorKind.PlaybackError, exception));
        }

        private void PlayerSelectorOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Stop comes before Play because Play returns at once while IsPlayed is true. In
            // repeat mode the same track restarts; otherwise the player advances, or stops at the
            // end of the playlist.
            if (args.PropertyName == "IsFinished" && _contentPlayer.IsFinished)
            {
                if (IsRepeatMode)
                {
                    Stop();
                    Play();
                }
                else if (PlaylistIterator.HasNextTrack)
                {
                    Next();
                }
                else
                {
                    Stop();
                }
            }

            if (UnsupressingEventsName.Contains(args.PropertyName) && PropertyChanged != null)
            {
                PropertyChanged(this, args);
            }
        }

        /// <summary>
        /// An initialized player is reused; otherwise a new session starts. IsPlayed is set in both
        /// cases, so the initialization handler starts playback once the player is ready.
        /// </summary>
        private void DoPlay()
        {
            lock (_initializationLock)
            {
                if (IsInitialized)
                {
                    _contentPlayer.Play();
                }
                else
                {
                    Initialize();
                }
            }

            IsPlayed = true;
        }

        /// <summary>
        /// The tasks must run in the given order, because the second task reads the _contentInfos
        /// set by the first.
        /// </summary>
        protected virtual ITaskManager CreateTaskManager(ITask[] tasks)
        {
            return new SequentalTaskManager(tasks);
        }

        private void Initialize()
        {
            lock (_initializationLock)
            {
                var tasks = new ITask[]
                {
                    new DelegatedWaitingTask(FindContentTaskHandler),
                    new DelegatedWaitingTask(PlayerInitializationTaskHandler)
                };
                _currentTaskManager = CreateTaskManager(tasks);
                // Each call creates a new task manager, and Reset unsubscribes only the latest
                // one.
                _currentTaskManager.ErrorOccured += TaskManagerErrorOccured;
                _sessionManager.StartSession(_currentTaskManager);
            }
        }

        private void Reset(bool needResetCurrentTrack = true)
        {
            lock (_initializationLock)
            {
                _sessionManager.CancelSession();
                if (_currentTaskManager != null)
                {
                    _currentTaskManager.ErrorOccured -= TaskManagerErrorOccured;
                }

                // Calls the player's Stop only when initialized, and always clears IsPlayed.
                Stop();
                IsInitialized = false;
                IsInitialization = false;
                if (needResetCurrentTrack)
                {
                    _currentTrack = null;
                }
            }

            // Raised after the lock is released. With no current track these properties read as
            // zero or false, so listeners re-read them.
            NotifyPropertyChanged("IsFinished");
            NotifyPropertyChanged("IsBuffering");
            NotifyPropertyChanged("Position");
            NotifyPropertyChanged("Duration");
            NotifyPropertyChanged("Downloaded");
        }

        #region TaskHandlers

        private void FindContentTaskHandler(object sender, DelegatedWaitingTask.SafeWaiter waiter, ref bool isCancellation)
        {
            if (isCancellation)
            {
                return;
            }

            IsInitialization = true;

            // Sources already stored on the track are used without a new search.
            if (CurrentTrack.ContentInfos != null && CurrentTrack.ContentInfos.FirstOrDefault() != null)
            {
                _contentInfos = CurrentTrack.ContentInfos;
                return;
            }

            Exception contentSearchingException = null;
            GenericEventHandler<ITrack, IEnumerable<IContentInfo>> contentInfoFoundHandler = (track, contentInfos) =>
                {
                    // The load controller reports results for every queued track, so only results
                    // for the current track release the wait.
                    if (track == CurrentTrack.NativeTrack)
                    {
                        _contentInfos = contentInfos;
                        waiter.Release();
                    }
                };
            GenericEventHandler<ITrack, Exception> contentSearchingErrorHandler = (track, exception) =>
                {
                    if (track == CurrentTrack.NativeTrack)
                    {
                        contentSearchingException = exception;
                        waiter.Release();
                    }
                };

            _contentLoadController.ContentInfoLoaded += contentInfoFoundHandler;
            _contentLoadController.TrackLoadingErrorOccurred += contentSearchingErrorHandler;
            _contentLoadController.Enqueue(CurrentTrack.NativeTrack, true);

            var result = waiter.Wait(ContentSearchTimeout);

            // Handlers are removed on every outcome, including timeout.
            _contentLoadController.ContentInfoLoaded -= contentInfoFoundHandler;
            _contentLoadController.TrackLoadingErrorOccurred -= contentSearchingErrorHandler;

            if (result == DelegatedWaitingTask.WaitResult.TimeOut)
            {
                // A thrown exception reaches TaskManagerErrorOccured, which clears the state flags
                // and reports it.
                throw new TrackPlayerException(TrackPlayerException.ErrorKind.ContentUnavailable, new TimeoutException("Content info searching timeout"));
            }
            else if (result == DelegatedWaitingTask.WaitResult.ExternalSignal)
            {
                if (contentSearchingException != null)
                {
                    throw new TrackPlayerException(TrackPlayerException.ErrorKind.ContentUnavailable, contentSearchingException);
                }
                    
                if (_contentInfos == null || _contentInfos.FirstOrDefault() == null)
                {
                    NotifyErrorOccured(new TrackPlayerException(TrackPlayerException.ErrorKind.ContentUnavailable));
                    TrySkip();
                    return;
                }

                NotifyOnContentFound(_contentInfos);
            }
        }

        private void PlayerInitializationTaskHandler(object sender, DelegatedWaitingTask.SafeWaiter waiter, ref bool isCancellation)
        {
            Exception playerInitializationException = null;
            PropertyChangedEventHandler propertyChangedHandler = (s, args) =>
                                                                     {
                                                                         if (args.PropertyName == "IsInitialized" && _contentPlayer.IsInitialized)
                                                                         {
                                                                             waiter.Release();
                                                                         }
                                                                     };
            GenericEventHandler<Exception> errorHandler = exception =>
                {
                    playerInitializationException = exception;
                    waiter.Release();
                };

            _contentPlayer.PropertyChanged += propertyChangedHandler;
            _contentPlayer.ErrorOccured += errorHandler;

            // The sequence of sources must be non-empty, since selection falls back to First.
            _contentPlayer.Initialize(SelectContentInfo(_contentInfos));

            // The wait ends when the player reports IsInitialized as true, when it raises an
            // error, or after the timeout.
            var result = waiter.Wait(PlayerInitializationTimeout);

            _contentPlayer.PropertyChanged -= propertyChangedHandler;
            _contentPlayer.ErrorOccured -= errorHandler;

            if (result == DelegatedWaitingTask.WaitResult.TimeOut)
            {
                throw new TrackPlayerException(TrackPlayerException.ErrorKind.PlayerInitializationFailed, new TimeoutException());
            }
            else if (playerInitializationException != null)
            {
                throw new TrackPlayerException(TrackPlayerException.ErrorKind.PlayerInitializationFailed, playerInitializationException);
            }
            else
            {
                // Checked only after the wait, so a cancelled session leaves the state flags to
                // Reset.
                if (isCancellation)
                {
                    return;
                }

                IsInitialization = false;
                IsInitialized = true;

                // The player starts only if Play was requested during initialization. The skip
                // count resets because this track worked.
                if (IsPlayed)
                {
                    _skipCount = 0;
                    _contentPlayer.Play();
                }
            }
        }

        private void TaskManagerErrorOccured(object sender, Exception exception)
        {
            // Clearing every flag makes the next Play start a new session. Other exceptions are
            // wrapped as CommonError, so subscribers only receive TrackPlayerException.
            IsInitialization = false;
            IsInitialized = false;
            IsPlayed = false;
            if (exception is TrackPlayerException)
            {
                NotifyErrorOccured(exception);
            }
            else
            {
                NotifyErrorOccured(new TrackPlayerException(TrackPlayerException.ErrorKind.CommonError, exception));
            }
        }
        #endregion

        /// <summary>
        /// The order of preference is a stored history source, then the named provider, then the
        /// first source. First throws InvalidOperationException on an empty sequence.
        /// </summary>
        private IContentInfo SelectContentInfo(IEnumerable<IContentInfo> contentInfos)
        {
            var result = contentInfos.FirstOrDefault(c => c.ProviderId == "HistoryStorageProvider");
            if (result != null)
                return result;
            result = contentInfos.FirstOrDefault(c => c.ProviderId == "vk.com");
            if (result == null)
            {
                result = contentInfos.First();
            }

            return result;
        }

        /// <summary>
        /// Null-object iterator: it has no tracks, both navigation methods return null, and it only
        /// stores the current track.
        /// </summary>
        private class DummyPlaylistIterator : IPlaylistIterator
        {
            public bool HasNextTrack
            {
                get
                {
                    return false;
                }
            }

            public bool HasPreviousTrack
            {
                get
                {
                    return false;
                }
            }

            private Track _currentTrack;

            public Track CurrentTrack
            {
                get
                {
                    return _currentTrack;
                }

                set
                {
                    if (_currentTrack == value)
                    {
                        return;
                    }

                    _currentTrack = value;
                    var e = PropertyChanged;
                    if (e != null)
                    {
                        e(this, new PropertyChangedEventArgs("CurrentTrack"));
                    }
                }
            }

            public bool IsCurrentTrackLast
            {
                get
                {
                    return false;
                }
            }

            public Track GetNextTrack()
            {
                return null;
            }

            public Track GetPreviousTrack()
            {
                return null;
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
