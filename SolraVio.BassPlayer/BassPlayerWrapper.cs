using System;
using System.IO;
using System.Threading;
using SolraVio.Miscellaneous.Tools;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Aac;

namespace SolraVio.BassPlayer
{
    /// <summary>
    /// Plays a local file or a URL through BASS and reports its play and download positions.
    /// </summary>
    public class BassPlayerWrapper : IDisposable
    {
        #region Nested types

        /// <summary>
        /// How the audio behind a path or URL is opened.
        /// </summary>
        public enum UriType
        {
            /// <summary>
            /// Audio that BASS opens directly (MP3, WAV, OGG, ...).
            /// </summary>
            DirectLink,

            /// <summary>
            /// AAC audio inside an MP4 container, opened through the AAC add-on.
            /// </summary>
            ArchivedContent
        }

        #endregion

        #region Private fields

        private const int TimerPeriod = 100;
        private static readonly string[] ArchivedContentExtensions = { ".mp4", ".m4a", ".m4b", ".aac" };
        private readonly int _handle;
        private readonly BASSError _openError;
        private readonly Timer _timer;
        private readonly object _lock = new object();
        private bool _isPlaying;
        private TimeSpan _lastDownloadPosition = TimeSpan.MinValue;

        #endregion

        #region Constructor

        /// <summary>
        /// Opens the stream; if it can't be opened, Play raises <see cref="ErrorOccurred"/>.
        /// </summary>
        public BassPlayerWrapper(string url, UriType uriType)
        {
            _handle = CreateBassStreamHandle(url, uriType, 0);
            _openError = _handle == 0 ? Bass.BASS_ErrorGetCode() : BASSError.BASS_OK;
            _timer = new Timer(OnTimerTick);
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised while playing, after a pause, stop or seek.
        /// </summary>
        public event EventHandler PlayPositionChanged;

        /// <summary>
        /// Raised while playing when more of the stream is downloaded.
        /// </summary>
        public event EventHandler DownloadPositionChanged;

        /// <summary>
        /// Raised when playing reaches the end of the stream.
        /// </summary>
        public event EventHandler PlayFinished;

        /// <summary>
        /// Raised when the stream can't be opened or played.
        /// </summary>
        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        #endregion

        #region Properties

        /// <summary>
        /// Sets the volume, 0 to 1.
        /// </summary>
        public float Volume
        {
            set { Bass.BASS_ChannelSetAttribute(_handle, BASSAttribute.BASS_ATTRIB_VOL, value); }
        }

        /// <summary>
        /// The length of the stream.
        /// </summary>
        public TimeSpan Duration
        {
            get { return ToTime(Bass.BASS_ChannelGetLength(_handle)); }
        }

        /// <summary>
        /// How far playing has got.
        /// </summary>
        public TimeSpan PlayPosition
        {
            get { return ToTime(Bass.BASS_ChannelGetPosition(_handle)); }
        }

        /// <summary>
        /// How much of the stream is downloaded, as playing time; all of it for a local file.
        /// </summary>
        public TimeSpan DownloadPosition
        {
            get
            {
                long end = Bass.BASS_StreamGetFilePosition(_handle, BASSStreamFilePosition.BASS_FILEPOS_END);
                long downloaded = Bass.BASS_StreamGetFilePosition(_handle, BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD);
                if (end <= 0)
                {
                    return TimeSpan.Zero;
                }
                if (downloaded < 0)
                {
                    return Duration;
                }
                return TimeSpan.FromTicks(Duration.Ticks * Math.Min(downloaded, end) / end);
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Opens a stream on a local file or a URL; 0 on error (see Bass.BASS_ErrorGetCode).
        /// </summary>
        public static int CreateBassStreamHandle(string path, UriType uriType, int flags, DOWNLOADPROC downloadProc = null)
        {
            Uri uri;
            bool isUrl = Uri.TryCreate(path, UriKind.Absolute, out uri) && !uri.IsFile;
            var bassFlags = (BASSFlag)flags;
            if (uriType == UriType.ArchivedContent)
            {
                return isUrl
                    ? BassAac.BASS_AAC_StreamCreateURL(path, 0, bassFlags, downloadProc, IntPtr.Zero)
                    : BassAac.BASS_AAC_StreamCreateFile(path, 0, 0, bassFlags);
            }
            return isUrl
                ? Bass.BASS_StreamCreateURL(path, 0, bassFlags, downloadProc, IntPtr.Zero)
                : Bass.BASS_StreamCreateFile(path, 0, 0, bassFlags);
        }

        /// <summary>
        /// ArchivedContent for MP4 and AAC files (by extension), else DirectLink.
        /// </summary>
        public static UriType DetectUriType(string path)
        {
            Uri uri;
            if (Uri.TryCreate(path, UriKind.Absolute, out uri) && !uri.IsFile)
            {
                path = uri.AbsolutePath;
            }
            string extension = Path.GetExtension(path);
            foreach (string archivedContentExtension in ArchivedContentExtensions)
            {
                if (string.Equals(extension, archivedContentExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return UriType.ArchivedContent;
                }
            }
            return UriType.DirectLink;
        }

        /// <summary>
        /// Starts or resumes playing.
        /// </summary>
        public void Play()
        {
            if (_handle == 0)
            {
                EventsHelper.Raise(ErrorOccurred, this, new ErrorEventArgs(_openError));
                return;
            }
            if (!Bass.BASS_ChannelPlay(_handle, false))
            {
                EventsHelper.Raise(ErrorOccurred, this, new ErrorEventArgs(Bass.BASS_ErrorGetCode()));
                return;
            }
            lock (_lock)
            {
                _isPlaying = true;
                _timer.Change(0, TimerPeriod);
            }
        }

        /// <summary>
        /// Pauses where playing has got.
        /// </summary>
        public void Pause()
        {
            StopTimer();
            Bass.BASS_ChannelPause(_handle);
            EventsHelper.Raise(PlayPositionChanged, this, EventArgs.Empty);
        }

        /// <summary>
        /// Stops playing and goes back to the start.
        /// </summary>
        public void Stop()
        {
            StopTimer();
            Bass.BASS_ChannelStop(_handle);
            Bass.BASS_ChannelSetPosition(_handle, 0);
            EventsHelper.Raise(PlayPositionChanged, this, EventArgs.Empty);
        }

        /// <summary>
        /// Moves the play position.
        /// </summary>
        public void Seek(TimeSpan position)
        {
            Bass.BASS_ChannelSetPosition(_handle, Bass.BASS_ChannelSeconds2Bytes(_handle, position.TotalSeconds));
            EventsHelper.Raise(PlayPositionChanged, this, EventArgs.Empty);
        }

        /// <summary>
        /// Stops reporting and frees the stream.
        /// </summary>
        public void Dispose()
        {
            StopTimer();
            _timer.Dispose();
            Bass.BASS_StreamFree(_handle);
        }

        #endregion

        #region Private methods

        private void OnTimerTick(object state)
        {
            lock (_lock)
            {
                if (!_isPlaying)
                {
                    return;
                }
            }
            EventsHelper.Raise(PlayPositionChanged, this, EventArgs.Empty);
            TimeSpan downloadPosition = DownloadPosition;
            if (downloadPosition != _lastDownloadPosition)
            {
                _lastDownloadPosition = downloadPosition;
                EventsHelper.Raise(DownloadPositionChanged, this, EventArgs.Empty);
            }
            if (Bass.BASS_ChannelIsActive(_handle) != BASSActive.BASS_ACTIVE_STOPPED)
            {
                return;
            }
            // Only a stop that Stop or Pause didn't ask for is the end of the stream.
            lock (_lock)
            {
                if (!_isPlaying)
                {
                    return;
                }
                _isPlaying = false;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            EventsHelper.Raise(PlayFinished, this, EventArgs.Empty);
        }

        private void StopTimer()
        {
            lock (_lock)
            {
                _isPlaying = false;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private TimeSpan ToTime(long bytes)
        {
            double seconds = Bass.BASS_ChannelBytes2Seconds(_handle, bytes);
            return seconds > 0 ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;
        }

        #endregion
    }
}
