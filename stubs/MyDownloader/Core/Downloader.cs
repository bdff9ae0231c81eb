// Stand-in for the MyDownloader library: a downloader that fetches the content's address over
// HTTP (or FTP) with WebRequest.Create into the download's TargetPath, on its own thread.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using SolraVio.Downloader.PluginCommons;

namespace MyDownloader.Core
{
    /// <summary>
    /// Fetches one direct link. IContentInfo carries no address: the content infos of the
    /// direct-link providers hold it in a Url property, which is read here. Progress runs 0..100,
    /// Rate is in bytes per second. Pause keeps the written part, and a later Start goes on from
    /// there with an HTTP Range request.
    /// </summary>
    public class Downloader : IContentDownloader
    {
        #region Fields

        private readonly Download _download;
        private readonly object _lock = new object();
        private volatile bool _pauseRequested;
        private volatile bool _stopRequested;
        private double _rate;
        private double _progress;
        private long _transfered;
        private TimeSpan _left = TimeSpan.MaxValue;
        private long _fileSize;
        private bool _isQueued;
        private ContentDownloaderState _state;

        #endregion

        #region Constructors

        /// <summary>
        /// A downloader of the download's Info to its TargetPath.
        /// </summary>
        public Downloader(Download download)
        {
            _download = download;
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised when a property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when the file has been written.
        /// </summary>
        public event GenericEventHandler<IContentDownloader> Finished;

        /// <summary>
        /// Raised when the transfer failed.
        /// </summary>
        public event GenericEventHandler<Exception> ErrorOccured;

        #endregion

        #region Properties

        /// <summary>
        /// Bytes per second of the current transfer.
        /// </summary>
        public double Rate
        {
            get { return _rate; }
            private set { Set(ref _rate, value, "Rate"); }
        }

        /// <summary>
        /// Percent written, 0..100.
        /// </summary>
        public double Progress
        {
            get { return _progress; }
            private set { Set(ref _progress, value, "Progress"); }
        }

        /// <summary>
        /// Bytes written.
        /// </summary>
        public long Transfered
        {
            get { return _transfered; }
            private set { Set(ref _transfered, value, "Transfered"); }
        }

        /// <summary>
        /// Time left at the current rate; TimeSpan.MaxValue when unknown.
        /// </summary>
        public TimeSpan Left
        {
            get { return _left; }
            private set { Set(ref _left, value, "Left"); }
        }

        /// <summary>
        /// Size of the file; the server's answer replaces it when it gives a length.
        /// </summary>
        public long FileSize
        {
            get { return _fileSize; }
            set { Set(ref _fileSize, value, "FileSize"); }
        }

        /// <summary>
        /// Set by the manager while the download waits for a slot.
        /// </summary>
        public bool IsQueued
        {
            get { return _isQueued; }
            set { Set(ref _isQueued, value, "IsQueued"); }
        }

        /// <summary>
        /// The state of the transfer.
        /// </summary>
        public ContentDownloaderState State
        {
            get { return _state; }
            private set { Set(ref _state, value, "State"); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Starts the transfer on a new thread, going on from the written part after a pause.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_state == ContentDownloaderState.Working)
                {
                    return;
                }

                _pauseRequested = false;
                _stopRequested = false;
                _state = ContentDownloaderState.Working;
            }

            // Raised outside the lock, as handlers may wait for locks of their own.
            OnPropertyChanged("State");
            new Thread(Run) { IsBackground = true, Name = "Downloader" }.Start();
        }

        /// <summary>
        /// Cancels the transfer; the state becomes Canceled.
        /// </summary>
        public void Stop()
        {
            bool canceled = false;
            lock (_lock)
            {
                if (_state == ContentDownloaderState.Working)
                {
                    _stopRequested = true;
                }
                else if (_state == ContentDownloaderState.Initial || _state == ContentDownloaderState.Paused)
                {
                    _state = ContentDownloaderState.Canceled;
                    canceled = true;
                }
            }

            if (canceled)
            {
                OnPropertyChanged("State");
            }
        }

        /// <summary>
        /// Pauses a running transfer; the state becomes Paused once the thread has let go.
        /// </summary>
        public void Pause()
        {
            if (_state == ContentDownloaderState.Working)
            {
                _pauseRequested = true;
            }
        }

        /// <summary>
        /// Goes on with a paused transfer.
        /// </summary>
        public void Resume()
        {
            Start();
        }

        private void Run()
        {
            try
            {
                var request = WebRequest.Create(GetUrl());
                var httpRequest = request as HttpWebRequest;
                long offset = _transfered > 0 && File.Exists(_download.TargetPath) ? _transfered : 0;
                if (offset > 0 && httpRequest != null)
                {
                    httpRequest.AddRange(offset);
                }

                using (var response = request.GetResponse())
                {
                    var httpResponse = response as HttpWebResponse;
                    if (httpResponse == null || httpResponse.StatusCode != HttpStatusCode.PartialContent)
                    {
                        offset = 0;
                    }

                    if (response.ContentLength >= 0)
                    {
                        FileSize = offset + response.ContentLength;
                    }

                    Transfered = offset;
                    var directory = Path.GetDirectoryName(Path.GetFullPath(_download.TargetPath));
                    Directory.CreateDirectory(directory);

                    using (var input = response.GetResponseStream())
                    using (var output = new FileStream(_download.TargetPath, offset > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write))
                    {
                        output.SetLength(offset);
                        output.Seek(offset, SeekOrigin.Begin);
                        var buffer = new byte[65536];
                        var watch = Stopwatch.StartNew();
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            Transfered += read;
                            UpdateProgress(offset, watch.Elapsed.TotalSeconds);

                            if (_stopRequested)
                            {
                                Rate = 0;
                                State = ContentDownloaderState.Canceled;
                                return;
                            }

                            if (_pauseRequested)
                            {
                                Rate = 0;
                                Left = TimeSpan.MaxValue;
                                State = ContentDownloaderState.Paused;
                                return;
                            }
                        }
                    }
                }

                FileSize = _transfered;
                Progress = 100;
                Rate = 0;
                Left = TimeSpan.Zero;
                State = ContentDownloaderState.Finished;
                var finished = Finished;
                if (finished != null)
                {
                    finished(this);
                }
            }
            catch (Exception exception)
            {
                Rate = 0;
                State = ContentDownloaderState.FinishedWithError;
                var errorOccured = ErrorOccured;
                if (errorOccured != null)
                {
                    errorOccured(exception);
                }
            }
        }

        private string GetUrl()
        {
            var property = _download.Info.GetType().GetProperty("Url");
            var url = property == null ? null : property.GetValue(_download.Info, null);
            if (url == null)
            {
                throw new InvalidOperationException("The content has no Url");
            }

            return url.ToString();
        }

        private void UpdateProgress(long offset, double seconds)
        {
            if (_fileSize > 0)
            {
                Progress = Math.Min(100.0, _transfered * 100.0 / _fileSize);
            }

            if (seconds > 0)
            {
                Rate = (_transfered - offset) / seconds;
            }

            Left = _rate > 0 && _fileSize > _transfered
                       ? TimeSpan.FromSeconds((_fileSize - _transfered) / _rate)
                       : TimeSpan.MaxValue;
        }

        private void Set<T>(ref T field, T value, string propertyName)
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(propertyName);
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
