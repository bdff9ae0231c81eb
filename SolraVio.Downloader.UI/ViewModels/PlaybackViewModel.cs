/*
 * Mirrors the state of the application's track player into bindable properties and exposes play,
 * pause, next and previous commands that forward to it. Player PropertyChanged notifications drive
 * IsReady, the artist and track names, IsPlayed and Progress, while the playlist iterator's
 * notifications drive HasNext and HasPrevious. When the player reports a new iterator, the
 * subscription moves to it. Setting Volume clamps the value to the range 0 to 100 and writes it to
 * both the player and the user settings.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using SolraVio.Downloader.Logic.Playback.Base;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Tools;

namespace SolraVio.Downloader.UI.ViewModels
{
    /// <summary>
    /// Represents the playback view model.
    /// </summary>
    internal class PlaybackViewModel : UiSyncedViewModel
    {
        #region Data
        /// <summary>
        /// Commands are created on first access by the getters below and cached.
        /// </summary>
        private DelegateCommand _playCommand;
        private DelegateCommand _pauseCommand;
        private DelegateCommand _prevTrackCommand;
        private DelegateCommand _nextTrackCommand;

        /// <summary>
        /// Copied from the player's IsPlayed notification; the play and pause handlers use it as
        /// their guard.
        /// </summary>
        private bool _isPlayed;
        private bool _isReady;
        private bool _hasNext;
        private bool _hasPrevious;

        private TimeSpan _duration;
        /// <summary>
        /// Percentage of the track played, from 0 to 100, recomputed on each Position change.
        /// </summary>
        private double _progress;
        private double _volume;

        private string _artistName;
        private string _trackName;
        
        private readonly IApplicationContext _applicationContext;
        private readonly ITrackPlayer _trackPlayer;
        /// <summary>
        /// Not readonly: replaced whenever the player reports a new PlaylistIterator, and it may be
        /// null.
        /// </summary>
        private IPlaylistIterator _playlistIterator;
        #endregion

        #region Constructor

        /// <summary>
        /// Hooks the player and its current iterator, then pushes the saved volume back through the
        /// Volume setter.
        /// </summary>
        public PlaybackViewModel(IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            if (applicationContext == null)
                throw new ArgumentNullException("applicationContext");

            _applicationContext = applicationContext;

            _trackPlayer = _applicationContext.PlaybackContext.Player;
            _trackPlayer.PropertyChanged += TrackPlayerOnPropertyChanged;

            _playlistIterator = _trackPlayer.PlaylistIterator;

            // With a null iterator nothing is subscribed. Even with one, HasNext and HasPrevious
            // stay false until the iterator or the player raises a matching change.
            if (_playlistIterator != null)
                _playlistIterator.PropertyChanged += OnPlaylistIteratorPropertyChanged;

            // _volume starts at 0, so a saved level of 0 hits the setter's equality check and
            // writes nothing.
            Volume = _applicationContext.GlobalContext.UserSettings.VolumeLevel;
        }

        

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets a value indicating whether playback is ready to work or not.
        /// </summary>
        public bool IsReady
        {
            get { return _isReady; }
            private set
            {
                if (_isReady == value)
                    return;

                _isReady = value;
                NotifyPropertyChanged("IsReady");
            }
        }

        /// <summary>
        /// Gets or sets playback status.
        /// </summary>
        public bool IsPlayed
        {
            get { return _isPlayed; }
            private set
            {
                if (_isPlayed == value)
                    return;

                _isPlayed = value;
                NotifyPropertyChanged("IsPlayed");
            }
        }

        /// <summary>
        /// Determines whether it is possible to obtain the next track to play or not.
        /// </summary>
        public bool HasNext
        {
            get { return _hasNext; }
            private set
            {
                if (_hasNext == value)
                    return;
                
                _hasNext = value;
                NotifyPropertyChanged("HasNext");
            }
        }

        /// <summary>
        /// Determines whether it is possible to obtain the previous track to play or not.
        /// </summary>
        public bool HasPrevious
        {
            get { return _hasPrevious; }
            private set
            {
                if (_hasPrevious == value)
                    return;

                _hasPrevious = value;
                NotifyPropertyChanged("HasPrevious");
            }
        }

        /// <summary>
        /// Gets or sets artist name of the current track.
        /// </summary>
        public string ArtistName
        {
            get { return _artistName; }
            private set
            {
                if (_artistName == value)
                    return;

                _artistName = value;
                NotifyPropertyChanged("ArtistName");
            }
        }

        /// <summary>
        /// Gets or sets track name.
        /// </summary>
        public string TrackName
        {
            get { return _trackName; }
            private set
            {
                if (_trackName == value)
                    return;

                _trackName = value;
                NotifyPropertyChanged("TrackName");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating the track volume.
        /// </summary>
        public double Volume
        {
            get { return _volume; }
            set
            {
                if (_volume == value)
                    return;

                _volume = value;
                // The equality check runs before clamping: 150 becomes 100, and setting 150 again
                // while already at 100 passes the check, clamps and notifies again. A negative
                // value becomes 0.
                if (_volume > 100)
                    _volume = 100;
                else if (_volume < 0)
                    _volume = 0;

                // Each accepted value goes to the player and to the user settings, keeping the
                // saved level in step with playback.
                _trackPlayer.Volume = _volume;
                _applicationContext.GlobalContext.UserSettings.VolumeLevel = _volume;
                NotifyPropertyChanged("Volume");
            }
        }

        /// <summary>
        /// Gets or sets the current track duration.
        /// </summary>
        public TimeSpan Duration
        {
            get { return _duration; }
            // The setter is public and this class never assigns it; it only stores and notifies.
            set
            {
                if (_duration == value)
                    return;

                _duration = value;
                NotifyPropertyChanged("Duration");
            }
        }

        /// <summary>
        /// Gets the current track progress.
        /// </summary>
        public double Progress
        {
            get { return _progress; }
            private set
            {
                if (_progress == value)
                    return;

                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Gets the command to play the track.
        /// </summary>
        public ICommand PlayCommand
        {
            get
            {
                if (_playCommand == null)
                    _playCommand = new DelegateCommand(PlayCommandExecute);

                return _playCommand;
            }
        }

        /// <summary>
        /// Gets the command to pause the track.
        /// </summary>
        public ICommand PauseCommand
        {
            get
            {
                if (_pauseCommand == null)
                    _pauseCommand = new DelegateCommand(PauseCommandExecute);

                return _pauseCommand;
            }
        }

        /// <summary>
        /// Gets the command to play the previous track.
        /// </summary>
        public ICommand PrevTrackCommand
        {
            get
            {
                if (_prevTrackCommand == null)
                    _prevTrackCommand = new DelegateCommand(PrevTrackCommandExecute);

                return _prevTrackCommand;
            }
        }

        /// <summary>
        /// Gets the command to play the next track.
        /// </summary>
        public ICommand NextTrackCommand
        {
            get
            {
                if (_nextTrackCommand == null)
                    _nextTrackCommand = new DelegateCommand(NextTrackCommandExecute);

                return _nextTrackCommand;
            }
        }
        #endregion

        #region Private methods

        private void PlayCommandExecute()
        {
            // Ignored while already playing or before the player is ready.
            if (IsPlayed || !IsReady)
                return;

            _trackPlayer.Play();
        }

        private void PauseCommandExecute()
        {
            // Ignored unless a track is playing and the player is ready.
            if (!IsPlayed || !IsReady)
                return;

            _trackPlayer.Pause();
        }

        private void NextTrackCommandExecute()
        {
            // HasNext and HasPrevious are not checked by either track command; the call goes
            // straight to the player.
            _trackPlayer.Next();
        }

        private void PrevTrackCommandExecute()
        {
            _trackPlayer.Previous();
        }

        /// <summary>
        /// Dispatches on the property name; a sender that is not an ITrackPlayer is dropped.
        /// </summary>
        private void TrackPlayerOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            var trackPlayer = sender as ITrackPlayer;

            if (trackPlayer == null)
                return;

            // Three outcomes: initialized shows the track and sets ready; not initialized with a
            // current track keeps showing its names but clears ready; no track clears both names
            // and ready.
            if (propertyChangedEventArgs.PropertyName == "IsInitialized")
            {
                if (trackPlayer.IsInitialized)
                {
                    // An initialized player is expected to have a CurrentTrack; the artist comes
                    // from its NativeTrack and the title from the track's Name.
                    ArtistName = trackPlayer.CurrentTrack.NativeTrack.ArtistName;
                    TrackName = trackPlayer.CurrentTrack.Name;

                    IsReady = true;
                    return;
                }
                
                if (!trackPlayer.IsInitialized && trackPlayer.CurrentTrack != null)
                {
                    ArtistName = trackPlayer.CurrentTrack.NativeTrack.ArtistName;
                    TrackName = trackPlayer.CurrentTrack.Name;

                    IsReady = false;
                    return;
                }

                ArtistName = String.Empty;
                TrackName = String.Empty;

                IsReady = false;
                return;
            }

            if (propertyChangedEventArgs.PropertyName == "IsPlayed")
            {
                IsPlayed = trackPlayer.IsPlayed;
                return;
            }

            if (propertyChangedEventArgs.PropertyName == "Position")
            {
                // A zero duration is skipped to avoid dividing by zero, leaving Progress at its
                // last value. Example: 30 seconds played of 120 gives 25.
                if (_trackPlayer.Duration != TimeSpan.Zero)
                    Progress = (_trackPlayer.Position.TotalSeconds / _trackPlayer.Duration.TotalSeconds) * 100;

                return;
            }

            if (propertyChangedEventArgs.PropertyName == "CurrentTrack")
            {
                // Only the combined state of no track and not initialized clears the display;
                // names for a new track are set by the IsInitialized branch.
                if (!trackPlayer.IsInitialized && trackPlayer.CurrentTrack == null)
                {
                    ArtistName = String.Empty;
                    TrackName = String.Empty;

                    IsReady = false;
                }
            }

            if (propertyChangedEventArgs.PropertyName == "PlaylistIterator")
            {
                // Unsubscribe from the old iterator before switching, so a replaced iterator can
                // no longer change HasNext or HasPrevious.
                if (_playlistIterator != null)
                    _playlistIterator.PropertyChanged -= OnPlaylistIteratorPropertyChanged;

                _playlistIterator = _trackPlayer.PlaylistIterator;

                if (_playlistIterator != null)
                    _playlistIterator.PropertyChanged += OnPlaylistIteratorPropertyChanged;

                // Recomputed at once, since the new iterator's values are read here without
                // waiting for it to raise its own change.
                UpdateHasNextPreviousTracks();
            }
        }

        private void OnPlaylistIteratorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other iterator properties are ignored.
            if (e.PropertyName == "HasNextTrack" || e.PropertyName == "HasPreviousTrack")
            {
                UpdateHasNextPreviousTracks();
            }
        }

        private void UpdateHasNextPreviousTracks()
        {
            // A missing iterator means neither direction is available.
            if (_playlistIterator != null)
            {
                HasNext = _playlistIterator.HasNextTrack;
                HasPrevious = _playlistIterator.HasPreviousTrack;
            }
            else
            {
                HasNext = false;
                HasPrevious = false;
            }
        }

        #endregion
    }
}
