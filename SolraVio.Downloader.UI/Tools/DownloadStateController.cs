/*
 * Combines the states of individual downloads into four bindable flags for the UI. Each download
 * reports every transition to RegisterDownloadState, which keeps counts of downloading and paused
 * items under a lock and works out the flags from them again; each flag change raises
 * PropertyChanged. The Notify methods raise PauseAll, ResumeAll or CancelAll for subscribers and
 * set the short-lived IsPausing or IsCancellation flags, which stay up until the counts settle.
 */
using System.ComponentModel;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.UI.Tools
{
    public class DownloadStateController : INotifyPropertyChanged
    {
        #region Types

        public enum DownloadState { Dowloading, Idle, Paused }

        #endregion

        #region Fields

        /// <summary>
        /// IsPausing and IsCancellation mark a request in progress; only RegisterDownloadState
        /// clears them.
        /// </summary>
        private bool _isPausing;
        private bool _isPaused;
        private bool _isDownloading;
        private bool _isCancellation;

        /// <summary>
        /// Number of items in each state; Idle items are not counted. The counts stay correct only
        /// if each transition is reported once with the correct old state.
        /// </summary>
        private int _downloadingCount;
        private int _pausedCount;

        private object _lockRegisterState;

        #endregion
        #region Properties

        /// <summary>
        /// Each private setter raises PropertyChanged only when the value really changes, so
        /// repeated recomputation in RegisterDownloadState does not flood bindings.
        /// </summary>
        public bool IsPausing
        {
            get { return _isPausing; }
            private set
            {
                if (_isPausing != value)
                {
                    _isPausing = value;
                    NotifyPropertyChanged("IsPausing");
                }
            }
        }

        public bool IsPaused
        {
            get { return _isPaused; }
            private set
            {
                if (_isPaused != value)
                {
                    _isPaused = value;
                    NotifyPropertyChanged("IsPaused");
                }
            }
        }

        public bool IsDownloading
        {
            get { return _isDownloading; }
            private set
            {
                if (_isDownloading != value)
                {
                    _isDownloading = value;
                    NotifyPropertyChanged("IsDownloading");
                }
            }
        }

        public bool IsCancellation
        {
            get { return _isCancellation; }
            private set
            {
                if (_isCancellation != value)
                {
                    _isCancellation = value;
                    NotifyPropertyChanged("IsCancellation");
                }
            }
        }

        #endregion
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            EventsHelper.Raise(PropertyChanged, this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        public event GenericEventHandler PauseAll;
        public event GenericEventHandler ResumeAll;
        public event GenericEventHandler CancelAll;

        public DownloadStateController()
        {
            _lockRegisterState = new object();
        }

        /// <summary>
        /// Notification for pause all
        /// </summary>
        public void NotifyPauseAll()
        {
            // Does nothing when no item is downloading. IsPausing stays true until no item is
            // downloading any more, when RegisterDownloadState clears it.
            if (IsDownloading)
            {
                IsPausing = true;
                EventsHelper.Raise(PauseAll);
            }
        }

        /// <summary>
        /// Notification for resume all
        /// </summary>
        public void NotifyResumeAll()
        {
            // Sets no flag itself; IsPaused drops once a resumed item registers as Dowloading.
            if (IsPaused)
            {
                EventsHelper.Raise(ResumeAll);
            }
        }

        /// <summary>
        /// Notification for cancel all
        /// </summary>
        public void NotifyCancelAll()
        {
            // IsCancellation stays true until both counts reach zero.
            if (IsDownloading || IsPaused)
            {
                IsCancellation = true;
                EventsHelper.Raise(CancelAll);
            }
        }

        /// <summary>
        /// Called for each download on every state change, with the state it left and the state it
        /// entered; a new item reports Idle to Dowloading. Example: two items downloading give
        /// counts 2/0; one pausing (Dowloading to Paused) gives 1/1 and IsDownloading stays true;
        /// the second pausing gives 0/2, so IsPaused becomes true and IsPausing false. Values
        /// outside the enum throw ArgumentOutOfRangeException.
        /// </summary>
        public void RegisterDownloadState(DownloadState oldState, DownloadState newState)
        {
            // The lock makes concurrent reports take turns, so counts and flags change together;
            // PropertyChanged handlers run inside the lock on the reporting thread.
            lock (_lockRegisterState)
            {
                switch (newState)
                {
                    case DownloadState.Dowloading:
                        _downloadingCount++;
                        break;
                    case DownloadState.Paused:
                        _pausedCount++;
                        break;
                    case DownloadState.Idle:
                        break;
                    default:
                        throw new System.ArgumentOutOfRangeException("newState");
                }
                switch (oldState)
                {
                    case DownloadState.Dowloading:
                        _downloadingCount--;
                        break;
                    case DownloadState.Paused:
                        _pausedCount--;
                        break;
                    case DownloadState.Idle:
                        break;
                    default:
                        throw new System.ArgumentOutOfRangeException("oldState");
                }
                // Any active download takes priority over paused ones; IsPausing is left as it is
                // here, so a pause request stays visible while items are still stopping.
                if (_downloadingCount > 0)
                {
                    IsDownloading = true;
                    IsPaused = false;
                }
                else if (_pausedCount > 0)
                {
                    IsPausing = false;
                    IsPaused = true;
                    IsDownloading = false;
                }
                else
                {
                    // Nothing is downloading or paused: every flag is reset, which ends any
                    // pending cancellation.
                    IsDownloading = false;
                    IsCancellation = false;
                    IsPausing = false;
                    IsPaused = false;
                }
            }
        }
    }
}
