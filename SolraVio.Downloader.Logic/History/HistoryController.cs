/*
 * Records finished downloads into the history storage by watching each download the manager adds.
 * The constructor subscribes to DownloadAdded, and each new Download is remembered in
 * _subscribingDownloads while its downloader's PropertyChanged is hooked. When the State property
 * changes, the matching Download is looked up by its downloader. Finished stores the track, info
 * and target path, while Canceled and FinishedWithError store nothing, and all three unhook the
 * handler and drop the entry.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SolraVio.Downloader.PluginCommons;
using MyDownloader.Core;

namespace SolraVio.Downloader.Logic.History
{
    public class HistoryController
    {
        private IDownloadManager _downloadManager;
        private IHistoryStorage _historyStorage;
        private List<Download> _subscribingDownloads;
        /// <summary>
        /// Guards _subscribingDownloads; it is held only around list access, never around storage
        /// calls or event subscription changes.
        /// </summary>
        private readonly object _subscribingDownloadsLock;

        public HistoryController(IHistoryStorage historyStorage, IDownloadManager downloadManager)
        {
            _subscribingDownloadsLock = new object();
            _historyStorage = historyStorage;
            _subscribingDownloads = new List<Download>();
            _downloadManager = downloadManager;
            _downloadManager.DownloadAdded += OnDownloadAdded;
        }

        private void OnDownloadAdded(Download download)
        {
            lock (_subscribingDownloadsLock)
            {
                _subscribingDownloads.Add(download);
            }

            download.Downloader.PropertyChanged += OnDownloaderStateChanged;
        }

        private void OnDownloaderStateChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "State")
            {
                var downloader = sender as IContentDownloader;
                if (downloader == null)
                {
                    return;
                }

                Download download;
                lock (_subscribingDownloadsLock)
                {
                    // Matches by reference on the downloader instance; the result is null when the
                    // sender is not a tracked download, and the change is then ignored.
                    download = _subscribingDownloads.FirstOrDefault(x => x.Downloader == downloader);
                }

                if (download != null)
                {
                    // Other states fall through without action, so the download stays tracked
                    // until it reaches one of the three end states.
                    switch (downloader.State)
                    {
                        case ContentDownloaderState.Finished:
                            try
                            {
                                // Failures while saving are swallowed so the handler is still
                                // removed and the entry dropped.
                                _historyStorage.Add(download.Track, download.Info, download.TargetPath);
                            }
                            catch
                            {}

                            download.Downloader.PropertyChanged -= OnDownloaderStateChanged;

                            lock (_subscribingDownloadsLock)
                            {
                                _subscribingDownloads.Remove(download);
                            }
                            break;

                        case ContentDownloaderState.Canceled:
                        case ContentDownloaderState.FinishedWithError:
                            download.Downloader.PropertyChanged -= OnDownloaderStateChanged;
                            lock (_subscribingDownloadsLock)
                            {
                                _subscribingDownloads.Remove(download);
                            }
                            break;
                    }
                }
            }
        }
    }
}
