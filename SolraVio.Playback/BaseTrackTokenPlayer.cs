using System;
using System.ComponentModel;
using SolraVio.Interface;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Playback
{
    /// <summary>
    /// Base of the token players: keeps the state they report, raises its changes and hands each
    /// command to the player's own Do* method.
    /// </summary>
    public abstract class BaseTrackTokenPlayer : ITrackTokenPlayer
    {
        #region Private fields

        private ITrackToken _currentToken;
        private bool _isInitialization;
        private bool _isInitialized;
        private bool _isPlayed;
        private bool _isFinished;
        private TimeSpan _position;
        private TimeSpan _duration;
        private TimeSpan _downloaded;
        private double _volume = 1;

        #endregion

        #region Events

        /// <summary>
        /// Raised with a <see cref="TrackPlayerErrorEventArgs"/> when the player fails.
        /// </summary>
        public event EventHandler ErrorOccured;

        /// <summary>
        /// Raised when a state property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties

        /// <summary>
        /// The token given to the last Initialize; null after Reset.
        /// </summary>
        public ITrackToken CurrentToken
        {
            get { return _currentToken; }
            protected set
            {
                _currentToken = value;
                NotifyPropertyChanged("CurrentToken");
            }
        }

        /// <summary>
        /// True while the player loads its token.
        /// </summary>
        public bool IsInitialization
        {
            get { return _isInitialization; }
            protected set
            {
                _isInitialization = value;
                NotifyPropertyChanged("IsInitialization");
            }
        }

        /// <summary>
        /// True once the token is loaded.
        /// </summary>
        public bool IsInitialized
        {
            get { return _isInitialized; }
            protected set
            {
                _isInitialized = value;
                NotifyPropertyChanged("IsInitialized");
            }
        }

        /// <summary>
        /// True while playing.
        /// </summary>
        public bool IsPlayed
        {
            get { return _isPlayed; }
            protected set
            {
                _isPlayed = value;
                NotifyPropertyChanged("IsPlayed");
            }
        }

        /// <summary>
        /// True once playing has reached the end or failed.
        /// </summary>
        public bool IsFinished
        {
            get { return _isFinished; }
            protected set
            {
                _isFinished = value;
                NotifyPropertyChanged("IsFinished");
            }
        }

        /// <summary>
        /// How far playing has got.
        /// </summary>
        public TimeSpan Position
        {
            get { return _position; }
            protected set
            {
                _position = value;
                NotifyPropertyChanged("Position");
            }
        }

        /// <summary>
        /// The length of the track.
        /// </summary>
        public TimeSpan Duration
        {
            get { return _duration; }
            protected set
            {
                _duration = value;
                NotifyPropertyChanged("Duration");
            }
        }

        /// <summary>
        /// How much of the track is downloaded, as playing time.
        /// </summary>
        public TimeSpan Downloaded
        {
            get { return _downloaded; }
            protected set
            {
                _downloaded = value;
                NotifyPropertyChanged("Downloaded");
            }
        }

        /// <summary>
        /// The volume, from 0 to 1 as the players scale it; 1 at first.
        /// </summary>
        public double Volume
        {
            get { return _volume; }
            set
            {
                _volume = value;
                UpdateVolume();
                NotifyPropertyChanged("Volume");
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Loads the token through <see cref="DoInitialize"/>.
        /// </summary>
        public void Initialize(ITrackToken trackToken)
        {
            CurrentToken = trackToken;
            DoInitialize();
        }

        /// <summary>
        /// Starts or resumes playing.
        /// </summary>
        public void Play()
        {
            DoPlay();
            IsPlayed = true;
        }

        /// <summary>
        /// Pauses where playing has got.
        /// </summary>
        public void Pause()
        {
            DoPause();
            IsPlayed = false;
        }

        /// <summary>
        /// Moves the play position.
        /// </summary>
        public void Seek(TimeSpan position)
        {
            DoSeek(position);
        }

        /// <summary>
        /// Stops playing.
        /// </summary>
        public void Stop()
        {
            DoStop();
            IsPlayed = false;
        }

        /// <summary>
        /// Unloads the token and clears the state; Initialize must be called again before playing.
        /// </summary>
        public void Reset()
        {
            DoReset();
            IsPlayed = false;
            IsFinished = false;
            Position = TimeSpan.Zero;
            Duration = TimeSpan.Zero;
            Downloaded = TimeSpan.Zero;
            IsInitialized = false;
            CurrentToken = null;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Loads <see cref="CurrentToken"/>.
        /// </summary>
        protected abstract void DoInitialize();

        /// <summary>
        /// Starts or resumes playing.
        /// </summary>
        protected abstract void DoPlay();

        /// <summary>
        /// Pauses playing.
        /// </summary>
        protected abstract void DoPause();

        /// <summary>
        /// Stops playing.
        /// </summary>
        protected abstract void DoStop();

        /// <summary>
        /// Moves the play position.
        /// </summary>
        protected abstract void DoSeek(TimeSpan position);

        /// <summary>
        /// Unloads the token.
        /// </summary>
        protected abstract void DoReset();

        /// <summary>
        /// Applies <see cref="Volume"/>.
        /// </summary>
        protected abstract void UpdateVolume();

        /// <summary>
        /// Raises <see cref="ErrorOccured"/>.
        /// </summary>
        protected void NotifyOnError(TrackPlayerErrorEventArgs e)
        {
            EventsHelper.Raise(ErrorOccured, this, e);
        }

        /// <summary>
        /// Raises <see cref="PropertyChanged"/>.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            EventsHelper.Raise(PropertyChanged, this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
