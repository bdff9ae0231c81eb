// Stand-in for the MyDownloader library: the download manager's interface.
using System;
using System.ComponentModel;
using SolraVio.Downloader.PluginCommons;

namespace MyDownloader.Core
{
    /// <summary>
    /// Queues and runs downloads; the totals are reported through PropertyChanged.
    /// </summary>
    public interface IDownloadManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Makes the download's downloader and starts it, or queues it when all slots are busy.
        /// </summary>
        /// <returns>true when the download was queued, false when it started at once.</returns>
        bool Add(Download download);

        /// <summary>
        /// Drops a download that is not transferring.
        /// </summary>
        void Remove(Download download);

        /// <summary>
        /// Drops a download in any state; it is not stopped.
        /// </summary>
        void ForceRemove(Download download);

        /// <summary>
        /// Progress of the held downloads, 0..1.
        /// </summary>
        double Progress { get; }

        /// <summary>
        /// Bytes transferred by the held downloads.
        /// </summary>
        long Transfered { get; }

        /// <summary>
        /// Sum of the file sizes of the held downloads.
        /// </summary>
        long TotalDownloadSize { get; }

        /// <summary>
        /// Bytes per second of the running downloads.
        /// </summary>
        double Rate { get; }

        /// <summary>
        /// Time left; TimeSpan.MaxValue when unknown.
        /// </summary>
        TimeSpan Left { get; }

        /// <summary>
        /// Raised when a download has been added, before it starts.
        /// </summary>
        event GenericEventHandler<Download> DownloadAdded;
    }
}
