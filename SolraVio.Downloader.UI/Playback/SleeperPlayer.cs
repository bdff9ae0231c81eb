using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher;
using SolraVio.Miscellaneous.Tools;
using Un4seen.Bass;

namespace SolraVio.Downloader.Playback
{
    /// <summary>
    /// The preview player: plays a content through BASS, a file kept by the download history from
    /// its path, a YouTube content from the playback URL of its best video. While it plays, a timer
    /// reports the position and notices the end. BASS must have been initialized (App does that).
    /// </summary>
    public class SleeperPlayer : IContentPlayer, IDisposable
    {
        #region Constants

        /// <summary>
        /// Milliseconds between two position reports while playing.
        /// </summary>
        private const int PositionUpdateInterval = 250;

        #endregion

        #region Fields

        private readonly object _lock = new object();
        private readonly Timer _positionTimer;
        private int _stream;

        /// <summary>
        /// True from Play until Pause, Stop, Reset or the end; guarded by the lock, so the timer
        /// reports the end only of a stream that was playing.
        /// </summary>
        private bool _isPlaying;
        private bool _isInitialization;
        private bool _isInitialized;
        private bool _isPlayed;
        private bool _isFinished;
        private double _volume;
        private IContentInfo _currentContentInfo;

        #endregion

        #region Constructors

        /// <summary>
        /// A player with nothing loaded.
        /// </summary>
        public SleeperPlayer()
        {
            _positionTimer = new Timer(OnPositionTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        #endregion

        #region IContentPlayer Members

        /// <summary>
        /// Raised on a change of the state, of the position (while playing) and of the volume.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when a content can't be opened.
        /// </summary>
        public event GenericEventHandler<Exception> ErrorOccured;

        /// <summary>
        /// True while Initialize opens the content.
        /// </summary>
        public bool IsInitialization
        {
            get { return _isInitialization; }
            private set { SetFlag(ref _isInitialization, value, "IsInitialization"); }
        }

        /// <summary>
        /// True once a content is open and can be played.
        /// </summary>
        public bool IsInitialized
        {
            get { return _isInitialized; }
            private set { SetFlag(ref _isInitialized, value, "IsInitialized"); }
        }

        /// <summary>
        /// True while playing.
        /// </summary>
        public bool IsPlayed
        {
            get { return _isPlayed; }
            private set { SetFlag(ref _isPlayed, value, "IsPlayed"); }
        }

        /// <summary>
        /// True once playing has reached the end, until the next Play.
        /// </summary>
        public bool IsFinished
        {
            get { return _isFinished; }
            private set { SetFlag(ref _isFinished, value, "IsFinished"); }
        }

        /// <summary>
        /// Always false: a stream that waits for its data only stands still.
        /// </summary>
        public bool IsBuffering
        {
            get { return false; }
        }

        /// <summary>
        /// The position of playing in the content.
        /// </summary>
        public TimeSpan Position
        {
            get
            {
                lock (_lock)
                {
                    return _stream == 0 ? TimeSpan.Zero : ToTime(Bass.BASS_ChannelGetPosition(_stream));
                }
            }
        }

        /// <summary>
        /// The length of the content.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                lock (_lock)
                {
                    return _stream == 0 ? TimeSpan.Zero : ToTime(Bass.BASS_ChannelGetLength(_stream));
                }
            }
        }

        /// <summary>
        /// The part of the content that has been downloaded, as a time; all of it for a file.
        /// </summary>
        public TimeSpan Downloaded
        {
            get
            {
                lock (_lock)
                {
                    if (_stream == 0)
                    {
                        return TimeSpan.Zero;
                    }

                    TimeSpan duration = ToTime(Bass.BASS_ChannelGetLength(_stream));
                    long fileLength = Bass.BASS_StreamGetFilePosition(_stream, BASSStreamFilePosition.BASS_FILEPOS_END);
                    long downloaded = Bass.BASS_StreamGetFilePosition(_stream, BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD);
                    if (downloaded < 0 || fileLength <= 0)
                    {
                        return duration;
                    }

                    return TimeSpan.FromTicks((long)(duration.Ticks * Math.Min(1.0, (double)downloaded / fileLength)));
                }
            }
        }

        /// <summary>
        /// The volume, 0 to 100; kept when another content is loaded.
        /// </summary>
        public double Volume
        {
            get { return _volume; }
            set
            {
                if (_volume == value)
                {
                    return;
                }

                lock (_lock)
                {
                    _volume = value;
                    ApplyVolume();
                }
                NotifyPropertyChanged("Volume");
            }
        }

        /// <summary>
        /// The content given to Initialize; null after Reset.
        /// </summary>
        public IContentInfo CurrentContentInfo
        {
            get { return _currentContentInfo; }
        }

        /// <summary>
        /// Opens the content; IsInitialized becomes true when it can be played, and ErrorOccured is
        /// raised when it can't be opened.
        /// </summary>
        public void Initialize(IContentInfo contentInfo)
        {
            Reset();
            _currentContentInfo = contentInfo;
            IsInitialization = true;

            int stream;
            Exception error = null;
            try
            {
                stream = OpenStream(contentInfo);
                if (stream == 0)
                {
                    error = new InvalidOperationException("The content can't be played: " + Bass.BASS_ErrorGetCode());
                }
            }
            catch (Exception exception)
            {
                stream = 0;
                error = exception;
            }

            lock (_lock)
            {
                _stream = stream;
                ApplyVolume();
            }

            IsInitialization = false;
            if (error != null)
            {
                EventsHelper.Raise(ErrorOccured, error);
                return;
            }

            IsInitialized = true;
            NotifyPropertyChanged("Duration");
            NotifyPropertyChanged("Downloaded");
        }

        /// <summary>
        /// Frees the content and clears the state.
        /// </summary>
        public void Reset()
        {
            _positionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            lock (_lock)
            {
                _isPlaying = false;
                if (_stream != 0)
                {
                    Bass.BASS_StreamFree(_stream);
                    _stream = 0;
                }
            }

            _currentContentInfo = null;
            IsPlayed = false;
            IsFinished = false;
            IsInitialization = false;
            IsInitialized = false;
            NotifyPropertyChanged("Position");
            NotifyPropertyChanged("Duration");
            NotifyPropertyChanged("Downloaded");
        }

        /// <summary>
        /// Plays from the position; from the start once the end was reached.
        /// </summary>
        public void Play()
        {
            lock (_lock)
            {
                if (_stream == 0 || !Bass.BASS_ChannelPlay(_stream, IsFinished))
                {
                    return;
                }

                _isPlaying = true;
            }

            IsFinished = false;
            IsPlayed = true;
            _positionTimer.Change(0, PositionUpdateInterval);
        }

        /// <summary>
        /// Pauses where playing has got to.
        /// </summary>
        public void Pause()
        {
            lock (_lock)
            {
                if (_stream == 0 || !Bass.BASS_ChannelPause(_stream))
                {
                    return;
                }

                _isPlaying = false;
            }

            _positionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            IsPlayed = false;
            NotifyPropertyChanged("Position");
        }

        /// <summary>
        /// Moves the position of playing.
        /// </summary>
        public void Seek(TimeSpan position)
        {
            lock (_lock)
            {
                if (_stream == 0)
                {
                    return;
                }

                Bass.BASS_ChannelSetPosition(_stream, Bass.BASS_ChannelSeconds2Bytes(_stream, position.TotalSeconds));
            }

            NotifyPropertyChanged("Position");
        }

        /// <summary>
        /// Stops playing and goes back to the start.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (_stream == 0)
                {
                    return;
                }

                _isPlaying = false;
                Bass.BASS_ChannelStop(_stream);
                Bass.BASS_ChannelSetPosition(_stream, 0);
            }

            _positionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            IsPlayed = false;
            NotifyPropertyChanged("Position");
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Frees the content and stops the timer.
        /// </summary>
        public void Dispose()
        {
            Reset();
            _positionTimer.Dispose();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// A BASS stream on the content; 0 when BASS can't open it.
        /// </summary>
        private static int OpenStream(IContentInfo contentInfo)
        {
            var localContentInfo = contentInfo as ILocalContentInfo;
            if (localContentInfo != null)
            {
                return Bass.BASS_StreamCreateFile(localContentInfo.Path, 0, 0, BASSFlag.BASS_DEFAULT);
            }

            var youtubeContentInfo = contentInfo as YoutubeContentInfo;
            string playbackUrl = youtubeContentInfo == null || youtubeContentInfo.YoutubeEntries == null
                ? null
                : youtubeContentInfo.YoutubeEntries.Select(entry => entry.PlaybackUrl).FirstOrDefault(url => !string.IsNullOrEmpty(url));
            if (playbackUrl == null)
            {
                throw new NotSupportedException("The content has no playback URL");
            }

            return Bass.BASS_StreamCreateURL(playbackUrl, 0, BASSFlag.BASS_DEFAULT, null, IntPtr.Zero);
        }

        /// <summary>
        /// Reports the position while playing, and the end when the stream has stopped by itself.
        /// </summary>
        private void OnPositionTimer(object state)
        {
            bool hasEnded;
            lock (_lock)
            {
                hasEnded = _isPlaying && Bass.BASS_ChannelIsActive(_stream) == BASSActive.BASS_ACTIVE_STOPPED;
                if (hasEnded)
                {
                    _isPlaying = false;
                }
            }

            NotifyPropertyChanged("Position");
            NotifyPropertyChanged("Downloaded");
            if (hasEnded)
            {
                _positionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                IsPlayed = false;
                IsFinished = true;
            }
        }

        /// <summary>
        /// Must be called under the lock.
        /// </summary>
        private void ApplyVolume()
        {
            if (_stream != 0)
            {
                Bass.BASS_ChannelSetAttribute(_stream, BASSAttribute.BASS_ATTRIB_VOL, (float)(_volume / 100));
            }
        }

        private TimeSpan ToTime(long bytes)
        {
            return bytes < 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(Bass.BASS_ChannelBytes2Seconds(_stream, bytes));
        }

        private void SetFlag(ref bool field, bool value, string propertyName)
        {
            if (field == value)
            {
                return;
            }

            field = value;
            NotifyPropertyChanged(propertyName);
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            EventsHelper.Raise(PropertyChanged, this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
