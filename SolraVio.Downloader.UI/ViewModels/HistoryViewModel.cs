/*
 * Tracks recently started downloads for a history list and polls overall download progress.
 * Started downloads arrive through NotifyDownloadStarted and are marshalled to the UI dispatcher.
 * They are inserted newest first, up to 30 entries, and the first one makes the history button
 * visible. A 100 ms timer copies the download manager's progress into Progress as a percentage.
 * The commands clear finished entries or report that the history window was opened.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using SolraVio.Downloader.SCollector.GoogleAnalytics;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Tools;

namespace SolraVio.Downloader.UI.ViewModels {
    public class HistoryViewModel : UiSyncedViewModel, IHistoryViewModel {
        private readonly IBoomAnalyticsSender _analyticsSender;
        #region Constructors

        public HistoryViewModel(IApplicationContext applicationContext, IBoomAnalyticsSender analyticsSender) : base(applicationContext.GlobalContext.MainDispatcher) {
            _analyticsSender = analyticsSender;
            Items = new ObservableCollection<TrackDownloadViewModel>();
            // Elapsed fires on a thread-pool thread. The fraction is scaled and truncated, so
            // 0.427 becomes 42, and Progress notifies only when the whole percent changes.
            var timer = new Timer();
            timer.Interval = 100;
            timer.Elapsed += delegate {
                Progress = (int)(applicationContext.DownloadContext.DownloadManager.Progress*100);
            };
           
            timer.Start();
        }

        #endregion

        #region Properties

        public ObservableCollection<TrackDownloadViewModel> Items {
            get; 
            private set;
        }

        private int _progress;
        public int Progress {
            get {
                return _progress;
            }
            set {
                if (value == _progress) return;
                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }
        #endregion

        #region Public methods

        public void NotifyDownloadStarted(TrackDownloadViewModel trackDownloadViewModel) {
            // Items is touched only inside the dispatched action, and the Contains check runs
            // there too, so repeated notifications for one view model add it once.
            UiThreadDispatcher.BeginInvoke(new Action(() => {
                if (!Items.Contains(trackDownloadViewModel)) {
                    AddTrack(trackDownloadViewModel);
                    IsHistoryButtonVisible = true;
                }
            }));
        }


        public const Int32 MaxTracksCount = 30;


        private bool _isHistoryButtonVisible;
        public bool IsHistoryButtonVisible {
            get {
                return _isHistoryButtonVisible;
            }
            set {
                if (_isHistoryButtonVisible == value) {
                    return;
                }
                _isHistoryButtonVisible = value;
                NotifyPropertyChanged("IsHistoryButtonVisible");
            }
        }

        /// <summary>
        /// Newest entries come first. At the cap of 30, the oldest entry at index 29 is removed
        /// before inserting at index 0, so the count stays at 30.
        /// </summary>
        private void AddTrack(TrackDownloadViewModel trackDownloadViewModel) {
            if (Items.Contains(trackDownloadViewModel)) {
                return;
            }

            //Add Item 
            if (Items.Count == MaxTracksCount) {
                //Remove LastElement 
                Items.RemoveAt(MaxTracksCount - 1);
            }

            Items.Insert(0, trackDownloadViewModel);
        }

        #endregion

        #region ICommand

        private ICommand _clearHistoryCommand;
        public ICommand ClearHistoryCommand {
            get {
                return _clearHistoryCommand ?? (_clearHistoryCommand = new DelegateCommand(ClearHistory)); 
            }
        }

        private ICommand _openHistoryCommand;
        public ICommand OpenHistoryCommand {
            get {
                return _openHistoryCommand ?? (_openHistoryCommand = new DelegateCommand(OpenHistory));
            }
        }

        #endregion


        #region Private methods
        private void OpenHistory() {
            _analyticsSender.SendEventOpenedHistoryWindow();
        }
        private void ClearHistory() {
            // Only finished downloads are removed. ToList takes a snapshot because removing from
            // Items while enumerating it would throw.
            foreach (TrackDownloadViewModel track in Items.Where(track => track.IsFinished).ToList()) {
                Items.Remove(track);
            }
        } 
        #endregion
    }
}
