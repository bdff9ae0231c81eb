// Stand-in for the MyDownloader library: the download manager. It runs up to
// MaxRunningDownloads downloaders at once, queues the rest, and sums its totals from the
// downloaders it holds.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SolraVio.Downloader.PluginCommons;

namespace MyDownloader.Core
{
    /// <summary>
    /// Queues and runs downloads.
    /// </summary>
    public class DownloadManager : IDownloadManager
    {
        #region Constants

        private const int MaxRunningDownloads = 3;

        #endregion

        #region Fields

        private readonly object _lock = new object();
        private readonly IDownloaderFactory _factory;
        private readonly List<Download> _downloads = new List<Download>();
        private readonly List<Download> _queue = new List<Download>();
        private readonly List<Download> _running = new List<Download>();
        private double _progress;
        private long _transfered;
        private long _totalDownloadSize;
        private double _rate;
        private TimeSpan _left = TimeSpan.MaxValue;

        #endregion

        #region Constructors

        /// <summary>
        /// Makes downloaders with the factory.
        /// </summary>
        public DownloadManager(IDownloaderFactory factory)
        {
            _factory = factory;
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised when a total changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when a download has been added, before it starts.
        /// </summary>
        public event GenericEventHandler<Download> DownloadAdded;

        #endregion

        #region Properties

        /// <summary>
        /// Mean progress of the held downloads, 0..1.
        /// </summary>
        public double Progress
        {
            get { return _progress; }
        }

        /// <summary>
        /// Bytes transferred by the held downloads.
        /// </summary>
        public long Transfered
        {
            get { return _transfered; }
        }

        /// <summary>
        /// Sum of the file sizes of the held downloads.
        /// </summary>
        public long TotalDownloadSize
        {
            get { return _totalDownloadSize; }
        }

        /// <summary>
        /// Bytes per second of the transferring downloads.
        /// </summary>
        public double Rate
        {
            get { return _rate; }
        }

        /// <summary>
        /// Bytes left over Rate; TimeSpan.MaxValue when unknown.
        /// </summary>
        public TimeSpan Left
        {
            get { return _left; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Makes the download's downloader, raises DownloadAdded, then starts it when a slot is
        /// free or queues it.
        /// </summary>
        /// <returns>true when the download was queued, false when it started at once.</returns>
        public bool Add(Download download)
        {
            download.Downloader = _factory.Create(download);
            download.Downloader.PropertyChanged += OnDownloaderPropertyChanged;
            lock (_lock)
            {
                _downloads.Add(download);
            }

            var handler = DownloadAdded;
            if (handler != null)
            {
                handler(download);
            }

            bool queued;
            lock (_lock)
            {
                queued = _running.Count >= MaxRunningDownloads;
                if (queued)
                {
                    _queue.Add(download);
                }
                else
                {
                    _running.Add(download);
                }
            }

            if (queued)
            {
                download.Downloader.IsQueued = true;
            }
            else
            {
                download.Downloader.Start();
            }

            UpdateTotals();
            return queued;
        }

        /// <summary>
        /// Drops a download that is not transferring.
        /// </summary>
        public void Remove(Download download)
        {
            if (download.Downloader != null && download.Downloader.State == ContentDownloaderState.Working)
            {
                return;
            }

            ForceRemove(download);
        }

        /// <summary>
        /// Drops a download in any state and starts the next queued one; the dropped one is not stopped.
        /// </summary>
        public void ForceRemove(Download download)
        {
            lock (_lock)
            {
                if (!_downloads.Remove(download))
                {
                    return;
                }

                _queue.Remove(download);
                _running.Remove(download);
            }

            download.Downloader.PropertyChanged -= OnDownloaderPropertyChanged;
            download.Downloader.IsQueued = false;
            StartQueued();
            UpdateTotals();
        }

        private void OnDownloaderPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "State")
            {
                var downloader = (IContentDownloader)sender;
                lock (_lock)
                {
                    var download = _downloads.FirstOrDefault(d => d.Downloader == downloader);
                    if (download != null)
                    {
                        if (downloader.State == ContentDownloaderState.Working)
                        {
                            // A paused download started again takes its slot back.
                            if (!_running.Contains(download))
                            {
                                _queue.Remove(download);
                                _running.Add(download);
                            }
                        }
                        else if (downloader.State != ContentDownloaderState.Initial)
                        {
                            _running.Remove(download);
                        }
                    }
                }

                StartQueued();
            }

            UpdateTotals();
        }

        /// <summary>
        /// Starts queued downloads while slots are free. Downloaders start outside the lock, as
        /// their state handlers may wait for other locks.
        /// </summary>
        private void StartQueued()
        {
            var toStart = new List<Download>();
            lock (_lock)
            {
                while (_running.Count < MaxRunningDownloads && _queue.Count > 0)
                {
                    var download = _queue[0];
                    _queue.RemoveAt(0);
                    _running.Add(download);
                    toStart.Add(download);
                }
            }

            foreach (var download in toStart)
            {
                download.Downloader.IsQueued = false;
                download.Downloader.Start();
            }
        }

        private void UpdateTotals()
        {
            double progress = 0;
            long transfered = 0;
            long totalDownloadSize = 0;
            double rate = 0;
            lock (_lock)
            {
                foreach (var download in _downloads)
                {
                    var downloader = download.Downloader;
                    progress += Math.Min(Math.Max(downloader.Progress / 100.0, 0), 1);
                    transfered += downloader.Transfered;
                    totalDownloadSize += downloader.FileSize;
                    if (downloader.State == ContentDownloaderState.Working)
                    {
                        rate += downloader.Rate;
                    }
                }

                if (_downloads.Count > 0)
                {
                    progress /= _downloads.Count;
                }
            }

            TimeSpan left = rate > 0 && totalDownloadSize > transfered
                                ? TimeSpan.FromSeconds((totalDownloadSize - transfered) / rate)
                                : TimeSpan.MaxValue;

            if (_progress != progress)
            {
                _progress = progress;
                OnPropertyChanged("Progress");
            }

            if (_transfered != transfered)
            {
                _transfered = transfered;
                OnPropertyChanged("Transfered");
            }

            if (_totalDownloadSize != totalDownloadSize)
            {
                _totalDownloadSize = totalDownloadSize;
                OnPropertyChanged("TotalDownloadSize");
            }

            if (_rate != rate)
            {
                _rate = rate;
                OnPropertyChanged("Rate");
            }

            if (_left != left)
            {
                _left = left;
                OnPropertyChanged("Left");
            }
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
