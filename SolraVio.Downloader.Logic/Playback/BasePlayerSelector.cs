/*
 * Presents one IContentPlayer that forwards every call to whichever concrete player the subclass
 * picks for each content item. Initialize chooses the player through SelectPlayer and swaps it
 * into CurrentPlayer, which moves the error and property-change subscriptions from the old player
 * to the new one, then starts it. Volume is held here so it carries over to each newly selected
 * player. Events from the current player are re-raised with this object as sender. Every query and
 * command falls back to false, zero, null or a no-op while no player is selected.
 */
using System;
using System.ComponentModel;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.Playback
{
    public abstract class BasePlayerSelector : IContentPlayer, INotifyPropertyChanged
    {
        #region fields

        /// <summary>
        /// Kept across player switches and pushed into each new player after it is initialized.
        /// </summary>
        private double _volume;

        private IContentPlayer _currentPlayer;
        /// <summary>
        /// Serializes Initialize only; the other commands do not take this lock.
        /// </summary>
        private object _thisLock;

        #endregion fields

        #region constructors

        public BasePlayerSelector()
        {
            _thisLock = new object();
        }

        #endregion constructors

        #region properties

        public IContentPlayer CurrentPlayer
        {
            get
            {
                return _currentPlayer;
            }

            // Resets the outgoing player and unhooks its events before switching, so a replaced
            // player no longer feeds errors or property changes into this selector.
            private set
            {
                if (_currentPlayer == value)
                {
                    return;
                }

                if (_currentPlayer != null)
                {
                    _currentPlayer.Reset();

                    _currentPlayer.ErrorOccured -= OnCurrentPlayerError;
                    _currentPlayer.PropertyChanged -= OnCurrentPlayerPropertyChanged;
                }

                _currentPlayer = value;
                if (_currentPlayer != null)
                {
                    _currentPlayer.ErrorOccured += OnCurrentPlayerError;
                    _currentPlayer.PropertyChanged += OnCurrentPlayerPropertyChanged;
                }
            }
        }

        #endregion properties

        #region IContentPlayer members

        public bool IsInitialization
        {
            get { return CurrentPlayer == null ? false : CurrentPlayer.IsInitialization; }
        }

        public bool IsInitialized
        {
            get { return CurrentPlayer == null ? false : CurrentPlayer.IsInitialized; }
        }

        public bool IsPlayed
        {
            get { return CurrentPlayer == null ? false : CurrentPlayer.IsPlayed; }
        }

        public bool IsFinished
        {
            get { return CurrentPlayer == null ? false : CurrentPlayer.IsFinished; }
        }

        public bool IsBuffering
        {
            get { return CurrentPlayer == null ? false : CurrentPlayer.IsBuffering; }
        }

        public TimeSpan Position
        {
            get { return CurrentPlayer == null ? TimeSpan.Zero : CurrentPlayer.Position; }
        }

        public TimeSpan Duration
        {
            get { return CurrentPlayer == null ? TimeSpan.Zero : CurrentPlayer.Duration; }
        }

        public TimeSpan Downloaded
        {
            get { return CurrentPlayer == null ? TimeSpan.Zero : CurrentPlayer.Downloaded; }
        }

        public double Volume
        {
            get { return _volume; }

            // The equality check ends the round trip when the current player reports the same
            // volume back through OnCurrentPlayerPropertyChanged.
            set
            {
                if(_volume == value)
                {
                    return;
                }

                _volume = value;

                if (CurrentPlayer != null)
                {
                    CurrentPlayer.Volume = _volume;
                }

                NotifyPropertyChanged("Volume");
            }
        }

        public IContentInfo CurrentContentInfo
        {
            get { return CurrentPlayer == null ? null : CurrentPlayer.CurrentContentInfo; }
        }

        /// <summary>
        /// SelectPlayer runs before Reset, so if it throws for an unsupported provider, the current
        /// player is left as it was.
        /// </summary>
        public void Initialize(IContentInfo contentInfo)
        {
            lock (_thisLock)
            {
                if (contentInfo == null)
                {
                    throw new ArgumentNullException("contentInfo");
                }
                if (contentInfo.ProviderId == null)
                {
                    throw new NullReferenceException("Content's ProviderId is unknown");
                }

                IContentPlayer currentPlayer = SelectPlayer(contentInfo);
                Reset();

                // Assigning CurrentPlayer also resets the old player and subscribes to the new one
                // before it is initialized, so events raised during initialization are already
                // forwarded.
                CurrentPlayer = currentPlayer;
                CurrentPlayer.Initialize(contentInfo);

                // Applied after Initialize, so the newly selected player ends up with the stored
                // volume.
                CurrentPlayer.Volume = _volume;
            }
        }

        public void Reset()
        {
            if (CurrentPlayer == null)
            {
                return;
            }

            CurrentPlayer.Reset();
        }

        public void Play()
        {
            if (CurrentPlayer == null)
            {
                return;
            }

            CurrentPlayer.Play();
        }

        public void Pause()
        {
            if (CurrentPlayer == null)
            {
                return;
            }

            CurrentPlayer.Pause();
        }

        public void Seek(TimeSpan position)
        {
            if (CurrentPlayer == null)
            {
                return;
            }

            CurrentPlayer.Seek(position);
        }

        public void Stop()
        {
            if (CurrentPlayer == null)
            {
                return;
            }

            CurrentPlayer.Stop();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event GenericEventHandler<Exception> ErrorOccured;

        #endregion IContentPlayer members

        #region private methods

        /// <summary>
        /// Volume changes go through this object's own setter, which keeps _volume in step and
        /// raises one Volume notification from here. Other property changes are passed on
        /// unchanged, with this object as sender.
        /// </summary>
        private void OnCurrentPlayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "Volume")
            {
                Volume = CurrentPlayer.Volume;
            }
            else if (PropertyChanged != null)
            {
                PropertyChanged(this, args);
            }
        }

        private void OnCurrentPlayerError(Exception exception)
        {
            if (ErrorOccured != null)
            {
                ErrorOccured(exception);
            }
        }

        private void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Must return a player for the content or throw, because Initialize calls members on the
        /// result without a null check.
        /// </summary>
        protected abstract IContentPlayer SelectPlayer(IContentInfo contentInfo);

        #endregion private methods
    }
}
