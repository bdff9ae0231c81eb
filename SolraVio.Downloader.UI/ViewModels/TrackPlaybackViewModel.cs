/*
 * Binds one track in a list to the single player shared through the playback context, so that many
 * of these view models listen to the same player. Each one mirrors the player's busy, playing,
 * finished and position state only while the player's current track has the same NativeTrack as
 * its own. Each one becomes active when the player switches to its track, and clears all its state
 * when the player moves elsewhere. While active it also handles the player's error and
 * content-info events, which set or clear the content-unavailable flag. Play, pause and a two-step
 * seek (begin, then end at a 0–100 percentage) drive the player, but only the commands of the
 * active instance act on playback already in progress.
 */
namespace SolraVio.Downloader.UI.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Input;

    using SolraVio.Downloader.Logic.Models;
    using SolraVio.Downloader.Logic.Playback;
    using SolraVio.Downloader.Logic.Playback.Base;
    using SolraVio.Downloader.PluginCommons;
    using SolraVio.Downloader.SCollector.GoogleAnalytics;
    using SolraVio.Downloader.UI.Contexts;
    using SolraVio.Downloader.UI.Tools;
    using SolraVio.Miscellaneous;

    public class TrackPlaybackViewModel : UiSyncedViewModel
    {
        private Track _track;

        private readonly IBoomAnalyticsSender _analyticsSender;

        private DelegateCommand _playCommand;

        private DelegateCommand _pauseCommand;

        private DelegateCommand _seekBeginCommand;

        private DelegateCommand<double> _seekEndCommand;

        /// <summary>
        /// Set when a seek starts and consumed when it ends, so that playback resumes only if it
        /// was running before the drag.
        /// </summary>
        private bool _needResumeAfterSeek;

        private double _progress;

        private double _lastSeekPosition;

        private bool _isPlayed;

        private bool _isFinished;

        private bool _isFailed;

        private bool _isBusy;

        private bool _isActive;

        private bool _isContentUnavailable;

        private readonly ITrackPlayer _trackPlayer;

        private readonly IApplicationContext _applicationContext;

        private bool _acceptFinishedEvent;

        private readonly string _trackDataString;



        public TrackPlaybackViewModel(
            IApplicationContext applicationContext,
            Track track,
            IBoomAnalyticsSender analyticsSender)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            this._track = track;
            this._analyticsSender = analyticsSender;

            // Listens to both the track and the shared player from construction on. The player's
            // PropertyChanged decides when this instance becomes active.
            this._track.PropertyChanged += this.TrackPropertyChanged;

            this._trackPlayer = applicationContext.PlaybackContext.Player;
            this._trackPlayer.PropertyChanged += this.TrackPlayerOnPropertyChanged;

            this._applicationContext = applicationContext;

            this._trackDataString = string.Format("artist={0}&track={1}",
                this._track.NativeTrack.ArtistName,
                this._track.Name);
        }



        public bool CanPlay
        {
            get
            {
                // True when idle, and also while the player is initializing, even if it reports
                // playing. Both IsPlayed and IsBusy therefore also raise CanPlay.
                return !this.IsPlayed || this.IsBusy;
            }
        }



        public bool IsActive
        {
            get
            {
                return this._isActive;
            }
            private set
            {
                if (this._isActive == value)
                    return;

                this._isActive = value;

                // Error and content-info handlers are attached only while this track is the
                // player's current one, so other rows ignore those events. The early return above
                // ensures each handler is added or removed once per change of state.
                if (this._isActive)
                {
                    this._trackPlayer.ErrorOccured += this.TrackPlayerOnErrorOccured;
                    this._trackPlayer.ContentInfoFound += this.TrackPlayerContentInfoFound;
                }
                else
                {
                    this._trackPlayer.ErrorOccured -= this.TrackPlayerOnErrorOccured;
                    this._trackPlayer.ContentInfoFound -= this.TrackPlayerContentInfoFound;
                }

                NotifyPropertyChanged("IsActive");
            }
        }

        public bool IsPlayed
        {
            get
            {
                return this._isPlayed;
            }
            private set
            {
                if (this._isPlayed == value)
                    return;

                this._isPlayed = value;

                NotifyPropertyChanged("IsPlayed");
                NotifyPropertyChanged("CanPlay");
            }
        }

        public bool IsFinished
        {
            get
            {
                return this._isFinished;
            }
            private set
            {
                if (this._isFinished == value)
                    return;

                this._isFinished = value;

                NotifyPropertyChanged("IsFinished");
            }
        }

        public bool IsFailed
        {
            get
            {
                return this._isFailed;
            }
            private set
            {
                if (this._isFailed == value)
                    return;

                this._isFailed = value;

                NotifyPropertyChanged("IsFailed");
            }
        }

        public bool IsBusy
        {
            get
            {
                return this._isBusy;
            }
            private set
            {
                if (this._isBusy == value)
                    return;

                this._isBusy = value;

                NotifyPropertyChanged("IsBusy");
                NotifyPropertyChanged("CanPlay");
            }
        }

        public bool IsContentUnavailable
        {
            get
            {
                return this._isContentUnavailable;
            }
            private set
            {
                if (this._isContentUnavailable == value)
                    return;

                this._isContentUnavailable = value;
                
                NotifyPropertyChanged("IsContentUnavailable");
            }
        }

        public double Progress
        {
            get
            {
                return this._progress;
            }
            set
            {
                if (this._progress == value)
                    return;

                this._progress = value;

                // A progress reset to zero, as happens when the player leaves this track, also
                // forgets the last seek position.
                if (this._progress == 0.0)
                {
                    this._lastSeekPosition = 0.0;
                }

                NotifyPropertyChanged("Progress");
            }
        }



        public Track TrackModel
        {
            get
            {
                return this._track;
            }
        }

        public ICommand PlayCommand
        {
            get
            {
                if (this._playCommand == null)
                {
                    this._playCommand = new DelegateCommand(this.PlayExecute);
                }

                return this._playCommand;
            }
        }

        public ICommand PausePlay
        {
            get
            {
                if (this._pauseCommand == null)
                {
                    this._pauseCommand = new DelegateCommand(this.PauseExecute);
                }

                return this._pauseCommand;
            }
        }

        public ICommand SeekEndCommand
        {
            get
            {
                if (this._seekEndCommand == null)
                {
                    this._seekEndCommand = new DelegateCommand<double>(this.SeekEndCommandExecute);
                }

                return this._seekEndCommand;
            }
        }

        public ICommand SeekBeginCommand
        {
            get
            {
                if (this._seekBeginCommand == null)
                {
                    this._seekBeginCommand = new DelegateCommand(this.SeekBeginCommandExecute);
                }

                return this._seekBeginCommand;
            }
        }
        


        private void PlayExecute()
        {
            // The event is sent on every invocation, before the guard, even when the call then
            // does nothing.
            this._analyticsSender.SendEventTrackPlaybackStarted(this._track.NativeTrack.ArtistName,
                this._track.Name);

            if (this.IsPlayed || this.IsBusy)
                return;

            // An inactive row first stops the player and hands it this track. Activation follows
            // when the player reports a CurrentTrack change for this track.
            if (!this.IsActive)
            {
                this._trackPlayer.Stop();
                this._trackPlayer.CurrentTrack = this._track;
            }

            this._trackPlayer.Play();
        }

        private void PauseExecute()
        {
            this._analyticsSender.SendEventTrackPlaybackFinished(this._track.NativeTrack.ArtistName,
                this._track.Name);

            // Pauses only when this row's track is the one playing and the player is not
            // initializing.
            if (!this.IsPlayed || this.IsBusy || !this.IsActive)
                return;

            this._trackPlayer.Pause();
        }

        private void SeekEndCommandExecute(double position)
        {
            if (!this.IsActive || this.IsBusy)
                return;

            // A zero duration leaves nothing to seek within, and it would give a meaningless
            // target.
            if (this._trackPlayer.Duration == TimeSpan.Zero)
                return;

            // Position is a percentage. It is clamped to 0–100 and then scaled: for example, 50 on
            // a 240-second track seeks to 120 seconds.
            if (position < 0)
                position = 0.0;
            else if (position > 100)
                position = 100;

            this._lastSeekPosition = position;
            this._trackPlayer.Seek(TimeSpan.FromSeconds(this._trackPlayer.Duration.TotalSeconds * position / 100));

            // Resumes only if playback was running when the seek began. The flag is cleared first
            // so that a later seek does not resume by mistake.
            if (this._needResumeAfterSeek)
            {
                this._needResumeAfterSeek = false;
                this._trackPlayer.Play();
            }
        }

        private void SeekBeginCommandExecute()
        {
            if (!this.IsActive || this.IsBusy)
                return;

            // Records whether the track was playing before pausing, so the matching SeekEnd knows
            // whether to resume.
            this._needResumeAfterSeek = this.IsPlayed;
            this._trackPlayer.Pause();
        }


        private void TrackPlayerOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Tracks are matched by their NativeTrack, not by the Track wrapper. Each player
            // property name maps onto this view model's flag of the same meaning.
            if (this._trackPlayer.CurrentTrack != null && this._track.NativeTrack == this._trackPlayer.CurrentTrack.NativeTrack)
            {
                if (propertyChangedEventArgs.PropertyName == "IsInitialization")
                {
                    this.IsBusy = this._trackPlayer.IsInitialization;
                }
                else if (propertyChangedEventArgs.PropertyName == "IsPlayed")
                {
                    this.IsPlayed = this._trackPlayer.IsPlayed;
                }
                else if (propertyChangedEventArgs.PropertyName == "IsFinished")
                {
                    this.IsFinished = this._trackPlayer.IsFinished;
                }
                else if (propertyChangedEventArgs.PropertyName == "Position")
                {
                    if (this._trackPlayer.Duration != TimeSpan.Zero)
                        this.Progress = this._trackPlayer.Position.TotalSeconds / this._trackPlayer.Duration.TotalSeconds * 100;
                    else
                        this.Progress = 0.0;
                }
                else if (propertyChangedEventArgs.PropertyName == "CurrentTrack")
                {
                    if (!this.IsActive)
                    {
                        this.IsActive = true;
                    }
                }
            }
            else if (propertyChangedEventArgs.PropertyName == "CurrentTrack")
            {
                // Reached only when the player's track is null or is a different track, so this
                // test always holds. The row deactivates and clears its playback state.
                if (
                    (this._trackPlayer.CurrentTrack != null && this._track.NativeTrack != this._trackPlayer.CurrentTrack.NativeTrack)
                    || this._trackPlayer.CurrentTrack == null
                    )
                {
                    this.IsActive = false;
                    this.IsPlayed = false;
                    this.IsBusy = false;
                    this.IsFinished = false;
                    this.Progress = 0.0;
                }
            }
        }

        private void TrackPlayerOnErrorOccured(object sender, Exception exception)
        {
            var playerException = exception as TrackPlayerException;
            // Only content that can't be found marks the content unavailable. Every error resets
            // the busy, playing and finished flags, but none clears the unavailable flag.
            if (playerException != null && playerException.Error == TrackPlayerException.ErrorKind.ContentUnavailable)
                this.IsContentUnavailable = true;

            this.IsBusy = false;
            this.IsPlayed = false;
            this.IsFinished = false;
        }

        private void TrackPlayerContentInfoFound(object sender, IEnumerable<IContentInfo> info)
        {
            // Only a non-empty result is appended to the track. It also clears the unavailable
            // flag set by an earlier ContentUnavailable error.
            if (info != null && info.FirstOrDefault() != null)
            {
                _track.AppendContentInfo(info);
                IsContentUnavailable = false;
            }
        }

        void TrackPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "ContentInfos")
            {
                // This if has no braces, so it governs the assignment after the blank line. The
                // flag clears only when the track's first content info is non-null.
                if (
                    _track.ContentInfos != null &&
                    _track.ContentInfos.FirstOrDefault() != null
                    )

                IsContentUnavailable = false;
            }
        }
    }
}
