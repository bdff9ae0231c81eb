/*
 * Drives the download row of one track through a set of state flags guarded by a single lock.
 * Commands and the handlers of outside events all take that lock before they read or change the
 * flags. A start downloads at once when the track already carries content infos; otherwise it
 * first enqueues the track in the content load controller and continues from whichever of that
 * controller's three outcome events arrives. The download is a Download handed to the download
 * manager, and its downloader reports state, rate and progress through PropertyChanged. Flag
 * changes go to the shared download state controller, whose pause, resume and cancel-all events
 * run this instance's own command bodies, and history storage supplies files finished earlier.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SolraVio.Downloader.Logic;
using SolraVio.Downloader.Logic.History;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.SCollector;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Tools;
using SolraVio.Downloader.UI.Views;
using SolraVio.Downloader.YoutubeContentSearcher;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using NLog;
using MyDownloader.Core;
using Logger = NLog.Logger;
using SolraVio.Downloader.SCollector.GoogleAnalytics;

namespace SolraVio.Downloader.UI.ViewModels
{
    /// <summary>
    /// Contains tracks download info and logic.
    /// </summary>
    public class TrackDownloadViewModel : UiSyncedViewModel
    {
        /// <summary>
        /// Used only to log failures of the background pause and forced-removal tasks in
        /// PauseDownloadExecute.
        /// </summary>
        private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        #region Static fields

        /// <summary>
        /// Bits per second: 196608 is 192 × 1024, which CalculateEstimatedSize divides by 8 to get
        /// 24576 bytes per second.
        /// </summary>
        private const double _averageBitrate = 196608; //192 kb per second
        /// <summary>
        /// Seconds. At the average bitrate, 240 seconds gives 196608 × 240 / 8 = 5898240 bytes, the
        /// same figure CalculateEstimatedSize returns for a track whose duration is zero.
        /// </summary>
        private const int _averageDuration = 240; //4 minutes

        #endregion Static fields

        #region Fields

        /// <summary>
        /// Each command is created on first access through its property and reused afterwards; the
        /// start command takes a string parameter that is passed on as the target path.
        /// </summary>
        private DelegateCommand<string> _startDownloadCommand;
        private DelegateCommand _retryDownloadCommand;
        private DelegateCommand _pauseDownloadCommand;
        private DelegateCommand _stopDownloadCommand;
        private DelegateCommand _resumeDownloadCommand;
        private DelegateCommand _openFolderCommand;
        private DelegateCommand _shareCommand;
        private DelegateCommand _stopShareCommand;

        /// <summary>
        /// The download this instance currently owns, or null when none is live. StartDownloading
        /// sets it and only DetachFromDownload clears it. Whether it is null is how
        /// ResumeDownloadExecute and StopDownloadExecute tell a pause taken mid-download from one
        /// taken while queued or searching.
        /// </summary>
        private Download _download;
        private readonly IDownloadManager _downloadManager;

        /// <summary>
        /// Only IsDownloading, IsQueued, IsSearching and IsPaused feed RegisterMyState; the
        /// finished, error and unavailable flags only raise PropertyChanged.
        /// </summary>
        private bool _isDownloading;
        private bool _isPaused;
        private bool _isFinished;
        /// <summary>
        /// Set while a pause request waits for the event that confirms it; together with
        /// _isCancellation it closes commands through UpdateCanAcceptCommands.
        /// </summary>
        private bool _isPausing;
        private bool _isQueued;
        private bool _isSearching;
        /// <summary>
        /// Set while a stop issued during content searching waits for the content load controller
        /// to report this track's outcome.
        /// </summary>
        private bool _isCancellation;
        private bool _isFinishedWithError;
        private bool _isContentUnavailable;
        /// <summary>
        /// Derived by UpdateCanAcceptCommands from the two pending flags above.
        /// </summary>
        private bool _canAcceptCommands;

        private bool _isShareTrackFound;
        private bool _isShareErrorOccured;

        /// <summary>
        /// Set only when a start came through the start command rather than a direct
        /// TryStartDownloading call; a successful finish is sent to analytics only in that case.
        /// </summary>
        private bool _isSingleTrackDownloadingStart;

        private double _progress;
        private double _rate;
        private double _fileSize;

        private Track _track;
        private readonly IHistoryViewModel _historyViewModel;
        private readonly IBoomAnalyticsSender _analyticsSender;
        private readonly IHistoryStorage _historyStorage;
        private readonly IContentLoadController _contentLoadController;
        /// <summary>
        /// Shared across tracks: it receives this instance's aggregate state and raises the pause,
        /// resume and cancel-all events subscribed in the constructor.
        /// </summary>
        private readonly DownloadStateController _downloadStateController;
        /// <summary>
        /// The aggregate state last reported to the controller. It starts as Idle, so the first
        /// non-idle state is reported as a move away from Idle.
        /// </summary>
        private DownloadStateController.DownloadState _previousState;
        private string _downloadingPath;

        /// <summary>
        /// A file found at the planned path when the download started. The downloader writes
        /// beside it, so a stop leaves it.
        /// </summary>
        private string _existingFilePath;
        private readonly IApplicationContext _applicationContext;

        /// <summary>
        /// Serializes commands with the content-load, downloader and track handlers, so one state
        /// change finishes before another starts. The share code does not take it.
        /// </summary>
        private object _stateChangingLock;

        /// <summary>
        /// Artist and track query pair built once in the constructor; GetAdvancedDataString appends
        /// it after the downloader data.
        /// </summary>
        private string _trackDataString;

        /// <summary>
        /// The share window is kept as object, so that loading this class needs no WPF assembly.
        /// </summary>
        private object _shareTracksViewWindow;
        /// <summary>
        /// Created on the first share and reused by later shares, while a new window is made for
        /// each share.
        /// </summary>
        private ShareTracksViewModel _shareTracksViewModel;

        private ShareTracksView _shareTracksView
        {
            get { return (ShareTracksView)_shareTracksViewWindow; }
            set { _shareTracksViewWindow = value; }
        }

        #endregion Fields

        #region Events

        /// <summary>
        /// Occurs when download completed.
        /// </summary>
        public event EventHandler DownloadCompleted;

        /// <summary>
        /// Occurs when download started.
        /// </summary>
        public event EventHandler DownloadStarted;

        /// <summary>
        /// Raises <see cref="DownloadStarted"/> event.
        /// </summary>
        private void OnDownloadStarted()
        {
            // History is told synchronously on the calling thread, while the public event is
            // posted to the UI thread so subscribers run there whichever thread reached this
            // point.
            _historyViewModel.NotifyDownloadStarted(this);

            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            UiThreadDispatcher.BeginInvoke(() =>
                                               {
                                                   var handler = DownloadStarted;
                                                   if (handler != null)
                                                   {
                                                       handler(this, EventArgs.Empty);
                                                   }
                                               });
        }

        /// <summary>
        /// Raises <see cref="DownloadCompleted"/> event.
        /// </summary>
        private void OnDownloadCompleted()
        {
            // Posted to the UI thread like DownloadStarted; the only caller is the Finished branch
            // of OnDownloaderPropertyChanged, which holds the state lock.
            UiThreadDispatcher.BeginInvoke(() =>
                                               {
                                                   var handler = DownloadCompleted;
                                                   if (handler != null)
                                                   {
                                                       handler(this, EventArgs.Empty);
                                                   }
                                               });
        }

        #endregion Events

        #region .ctor

        /// <summary>
        /// Initializes a new instance of <see cref="TrackDownloadViewModel"/>.
        /// </summary>
        /// <param name="track">The track.</param>
        public TrackDownloadViewModel(IApplicationContext applicationContext, Track track, IHistoryViewModel historyViewModel, IBoomAnalyticsSender analyticsSender)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            if (applicationContext == null)
            {
                throw new ArgumentNullException("applicationContext");
            }
            _applicationContext = applicationContext;
            _track = track;
            _historyViewModel = historyViewModel;
            _analyticsSender = analyticsSender;

            // Lets IsContentUnavailable clear itself whenever the track reports content infos,
            // whichever code added them.
            _track.PropertyChanged += OnTrackPropertyChanged;

            _contentLoadController = applicationContext.DownloadContext.ContentLoadController;

            _downloadStateController = applicationContext.DownloadContext.DownloadStateController;
            // Each broadcast runs the matching command body, whose own guards decide whether this
            // instance takes part; for example ResumeAll only affects instances that are paused.
            _downloadStateController.PauseAll += OnDownloadStateControllerPauseAll;
            _downloadStateController.ResumeAll += OnDownloadStateControllerResumeAll;
            _downloadStateController.CancelAll += OnDownloadStateControllerCancelAll;
            _previousState = DownloadStateController.DownloadState.Idle;

            _downloadManager = applicationContext.DownloadContext.DownloadManager; ;

            _historyStorage = applicationContext.HistoryContext.HistoryStorage;

            _stateChangingLock = new object();

            // A track already in history starts as finished, with the stored path and size, and
            // its local content info is added to the track's content infos, where
            // TryMoveTrackToFolder can read it back.
            var localContentInfo = _historyStorage.Find(track.NativeTrack);

            if (localContentInfo != null)
            {
                IsFinished = true;
                DownloadingFilePath = localContentInfo.Path;
                _track.AppendContentInfo(new[]
                {
                    localContentInfo
                });
                FileSize = localContentInfo.Size;
            }
            else
            {
                // Without a history entry, the size shown is an estimate from the track duration
                // until a finished download lets history supply the real size.
                FileSize = CalculateEstimatedSize();
            }

            // Uses the native track's artist name, while DisplayedName uses the album's artist
            // name.
            _trackDataString = string.Format("artist={0}&track={1}", _track.NativeTrack.ArtistName, _track.Name);

            // Both pending flags are false here, so this sets CanAcceptCommands to true; the field
            // starts false, so the change is notified.
            UpdateCanAcceptCommands();
        }

        #endregion .ctor

        #region Properties

        /// <summary>
        /// Gets or sets the value indicating whether this <see cref="TrackDownloadViewModel"/> is downloading.
        /// </summary>
        /// <value>
        /// <c>true</c> if downloading; otherwise, <c>false</c>.
        /// </value>
        public bool IsDownloading
        {
            get { return _isDownloading; }
            // Each activity-flag setter returns early when the value is unchanged, so
            // RegisterMyState and PropertyChanged run only on real changes.
            private set
            {
                if (_isDownloading == value)
                {
                    return;
                }

                _isDownloading = value;
                RegisterMyState("IsDownloading", value);
                NotifyPropertyChanged("IsDownloading");
            }
        }

        /// <summary>
        /// Gets or sets the value indicating whether this <see cref="TrackDownloadViewModel"/> is queued.
        /// </summary>
        /// <value>
        /// <c>true</c> if queued; otherwise, <c>false</c>.
        /// </value>
        public bool IsQueued
        {
            get { return _isQueued; }
            // Unlike the other state flags, this setter is public, and it also reports the
            // aggregate state.
            set
            {
                if (_isQueued == value)
                {
                    return;
                }
                _isQueued = value;
                RegisterMyState("IsQueued", value);
                NotifyPropertyChanged("IsQueued");
            }
        }

        /// <summary>
        /// Gets or sets the value indicating whether this <see cref="TrackDownloadViewModel"/> is searching.
        /// </summary>
        /// <value>
        /// <c>true</c> if searching; otherwise, <c>false</c>.
        /// </value>
        public bool IsSearching
        {
            get { return _isSearching; }
            private set
            {
                if (_isSearching == value)
                {
                    return;
                }

                _isSearching = value;
                RegisterMyState("IsSearching", value);
                NotifyPropertyChanged("IsSearching");
            }
        }

        /// <summary>
        /// Gets or sets the value indicating whether this <see cref="TrackDownloadViewModel"/> is paused.
        /// </summary>
        /// <value>
        /// <c>true</c> if paused; otherwise, <c>false</c>.
        /// </value>
        public bool IsPaused
        {
            get { return _isPaused; }
            private set
            {
                if (value == _isPaused)
                {
                    return;
                }

                _isPaused = value;
                RegisterMyState("IsPaused", value);
                NotifyPropertyChanged("IsPaused");
            }
        }

        /// <summary>
        /// Gets or sets the value indicating whether this <see cref="TrackDownloadViewModel"/> is finished.
        /// </summary>
        /// <value>
        /// <c>true</c> if finished; otherwise, <c>false</c>.
        /// </value>
        public bool IsFinished
        {
            get { return _isFinished; }
            // IsFinished, IsContentUnavailable and IsFinishedWithError do not call
            // RegisterMyState, so they never change the aggregate state reported to the
            // controller.
            private set
            {
                if (value == _isFinished)
                {
                    return;
                }

                _isFinished = value;
                NotifyPropertyChanged("IsFinished");
            }
        }

        /// <summary>
        /// Gets or sets the value indicating whether this <see cref="TrackDownloadViewModel"/> is content unavailable.
        /// </summary>
        /// <value>
        /// <c>true</c> if content unavailable; otherwise, <c>false</c>.
        /// </value>
        public bool IsContentUnavailable
        {
            get { return _isContentUnavailable; }
            private set
            {
                if (_isContentUnavailable == value)
                {
                    return;
                }

                _isContentUnavailable = value;
                NotifyPropertyChanged("IsContentUnavailable");
            }
        }

        /// <summary>
        /// Gets or sets the value indicating whether this <see cref="TrackDownloadViewModel"/> is finished with error.
        /// </summary>
        /// <value>
        /// <c>true</c> if finished with error; otherwise, <c>false</c>.
        /// </value>
        public bool IsFinishedWithError
        {
            get { return _isFinishedWithError; }
            private set
            {
                if (value == _isFinishedWithError)
                {
                    return;
                }

                _isFinishedWithError = value;
                NotifyPropertyChanged("IsFinishedWithError");
            }
        }

        /// <summary>
        /// Gets or sets the value indicating whether this <see cref="TrackDownloadViewModel"/> can accept commands.
        /// </summary>
        /// <value>
        /// <c>true</c> if can accept commands; otherwise, <c>false</c>.
        /// </value>
        public bool CanAcceptCommands
        {
            get { return _canAcceptCommands; }
            private set
            {
                if (_canAcceptCommands == value)
                {
                    return;
                }
                _canAcceptCommands = value;
                NotifyPropertyChanged("CanAcceptCommands");
            }
        }

        /// <summary>
        /// Gets or sets the progress.
        /// </summary>
        /// <value>
        /// The progress.
        /// </value>
        public double Progress
        {
            get { return _progress; }
            private set
            {
                if (value == _progress)
                {
                    return;
                }

                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Gets or sets the rate.
        /// </summary>
        /// <value>
        /// The rate.
        /// </value>
        public double Rate
        {
            get { return _rate; }
            private set
            {
                if (value == _rate)
                {
                    return;
                }

                _rate = value;
                NotifyPropertyChanged("Rate");
            }
        }

        /// <summary>
        /// Gets or sets the size of the file.
        /// </summary>
        /// <value>
        /// The size of the file.
        /// </value>
        public double FileSize
        {
            get { return _fileSize; }
            // Public setter; the value is in bytes, taken from history entries or from
            // CalculateEstimatedSize.
            set
            {
                if (_fileSize == value)
                {
                    return;
                }
                _fileSize = value;
                NotifyPropertyChanged("FileSize");
            }
        }

        /// <summary>
        /// Target or saved path of the audio file: TryStartDownloading sets it through
        /// DownloadPathProvider, and the constructor and the Finished branch set it from the
        /// history entry. Retry reuses whatever value it holds.
        /// </summary>
        public string DownloadingFilePath
        {
            get { return _downloadingPath; }
            private set
            {
                if (value == _downloadingPath)
                {
                    return;
                }

                _downloadingPath = value;
                NotifyPropertyChanged("DownloadingFilePath");
            }
        }

        public bool IsShareTrackFound
        {
            get { return _isShareTrackFound; }
            private set
            {
                if (_isShareTrackFound == value)
                {
                    return;
                }

                _isShareTrackFound = value;
                NotifyPropertyChanged("IsShareTrackFound");
            }
        }

        public bool IsShareErrorOccured
        {
            get { return _isShareErrorOccured; }
            private set
            {
                if (_isShareErrorOccured == value)
                {
                    return;
                }

                _isShareErrorOccured = value;
                NotifyPropertyChanged("IsShareErrorOccured");
            }
        }

        /// <summary>
        /// Gets the name of the displayed.
        /// </summary>
        /// <value>
        /// The name of the displayed.
        /// </value>
        public string DisplayedName
        {
            get
            {
                // Built on each read from the album's artist name and the track name, joined by an
                // en dash.
                return string.Format("{0} – {1}", _track.Album.ArtistName, _track.Name);
            }
        }

        /// <summary>
        /// Gets the start download command.
        /// </summary>
        /// <value>
        /// The start download command.
        /// </value>
        public ICommand StartDownload
        {
            get
            {
                if (_startDownloadCommand == null)
                {
                    _startDownloadCommand = new DelegateCommand<string>(StartDownloadExecute);
                }
                return _startDownloadCommand;
            }
        }

        /// <summary>
        /// Gets the retry download command.
        /// </summary>
        /// <value>
        /// The retry download command.
        /// </value>
        public ICommand RetryDownload
        {
            get
            {
                if (_retryDownloadCommand == null)
                {
                    _retryDownloadCommand = new DelegateCommand(RetryDownloadExecute);
                }
                return _retryDownloadCommand;
            }
        }

        /// <summary>
        /// Gets the pause download command.
        /// </summary>
        /// <value>
        /// The pause download command.
        /// </value>
        public ICommand PauseDownload
        {
            get
            {
                if (_pauseDownloadCommand == null)
                {
                    _pauseDownloadCommand = new DelegateCommand(PauseDownloadExecute);
                }
                return _pauseDownloadCommand;
            }
        }

        /// <summary>
        /// Gets the stop download command.
        /// </summary>
        /// <value>
        /// The stop download command.
        /// </value>
        public ICommand StopDownload
        {
            get
            {
                if (_stopDownloadCommand == null)
                {
                    _stopDownloadCommand = new DelegateCommand(StopDownloadExecute);
                }
                return _stopDownloadCommand;
            }
        }

        /// <summary>
        /// Gets the resume download command.
        /// </summary>
        /// <value>
        /// The resume download command.
        /// </value>
        public ICommand ResumeDownload
        {
            get
            {
                if (_resumeDownloadCommand == null)
                {
                    _resumeDownloadCommand = new DelegateCommand(ResumeDownloadExecute);
                }
                return _resumeDownloadCommand;
            }
        }

        /// <summary>
        /// Gets the open folder command.
        /// </summary>
        /// <value>
        /// The open folder command.
        /// </value>
        public ICommand OpenFolder
        {
            get
            {
                if (_openFolderCommand == null)
                {
                    _openFolderCommand = new DelegateCommand(OpenFolderExecute);
                }
                return _openFolderCommand;
            }
        }

        /// <summary>
        /// Gets the share command.
        /// </summary>
        /// <value>
        /// The share command.
        /// </value>
        public ICommand Share
        {
            get
            {
                if (_shareCommand == null)
                {
                    _shareCommand = new DelegateCommand(ShareExecute);
                }
                return _shareCommand;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Gets the file folder path if exist.
        /// </summary>
        /// <returns></returns>
        public string GetFileFolderPathIfExist()
        {
            // Prefers the path set by a start or finish and falls back to the history entry when
            // that path is empty.
            var downloadFilePath = DownloadingFilePath;

            if (string.IsNullOrEmpty(downloadFilePath))
            {
                var localContent = _historyStorage.Find(_track.NativeTrack);
                if (localContent != null)
                {
                    downloadFilePath = Path.GetDirectoryName(localContent.Path);
                }
                else
                {
                    return null;
                }
            }

            downloadFilePath = Path.GetDirectoryName(downloadFilePath);

            // Returns null when the directory derived above does not exist on disk, as well as
            // when neither source gave a path.
            return Directory.Exists(downloadFilePath) ? downloadFilePath : null;
        }

        /// <summary>
        /// Copies the result to specified folder.
        /// </summary>
        /// <param name="folder">The folder.</param>
        public void CopyResultToFolder(string folder)
        {
            // Does nothing until the track is finished, so a partial file is never copied.
            if (IsFinished)
            {
                TryMoveTrackToFolder(folder);
            }
        }

        #endregion Methods

        #region Logic

        /// <summary>
        /// Gets or sets a value indicating whether this instance is pausing.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is pausing; otherwise, <c>false</c>.
        /// </value>
        private bool IsPausing
        {
            // Private; every change reevaluates CanAcceptCommands, so commands stay closed while a
            // pause is pending.
            get
            {
                return _isPausing;
            }
            set
            {
                if (_isPausing == value)
                {
                    return;
                }
                _isPausing = value;
                UpdateCanAcceptCommands();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is cancellaton.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is cancellaton; otherwise, <c>false</c>.
        /// </value>
        private bool IsCancellation
        {
            get
            {
                return _isCancellation;
            }
            set
            {
                if (_isCancellation == value)
                {
                    return;
                }
                _isCancellation = value;
                UpdateCanAcceptCommands();
            }
        }

        /// <summary>
        /// Called when content load controller track dequeued.
        /// </summary>
        /// <param name="track">The track.</param>
        private void OnContentLoadControllerTrackDequeued(ITrack track)
        {
            // Ends a search without a result: a pending pause becomes paused, with content infos
            // unchanged, and a pending cancellation is cleared, leaving the row idle.
            lock (_stateChangingLock)
            {
                // NativeTrack is compared by reference; the controller's events carry a track, so
                // events for other tracks reach this handler and are ignored.
                if (track != _track.NativeTrack)
                {
                    return;
                }

                // Each of the three outcome handlers unsubscribes all three, so one search round
                // delivers at most one outcome to this instance, and a later search subscribes
                // afresh in StartContentSearching.
                _contentLoadController.ContentInfoLoaded -= OnContentLoadControllerContentInfoLoaded;
                _contentLoadController.TrackLoadingErrorOccurred -= OnContentLoadControllerTrackLoadingErrorOccurred;
                _contentLoadController.TrackDequeued -= OnContentLoadControllerTrackDequeued;

                IsSearching = false;

                if (IsPausing)
                {
                    IsPaused = true;
                    IsPausing = false;
                    return;
                }

                if (IsCancellation)
                {
                    IsCancellation = false;
                    return;
                }
            }
        }

        /// <summary>
        /// Called when content load controller track loading error occurred.
        /// </summary>
        /// <param name="track">The track.</param>
        /// <param name="exception">The exception.</param>
        private void OnContentLoadControllerTrackLoadingErrorOccurred(ITrack track, Exception exception)
        {
            // The search failed: the row is marked content unavailable, and a pending pause ends
            // with IsPaused false, so a later start searches again instead of resuming.
            lock (_stateChangingLock)
            {
                if (track != _track.NativeTrack)
                {
                    return;
                }

                _contentLoadController.ContentInfoLoaded -= OnContentLoadControllerContentInfoLoaded;
                _contentLoadController.TrackLoadingErrorOccurred -= OnContentLoadControllerTrackLoadingErrorOccurred;
                _contentLoadController.TrackDequeued -= OnContentLoadControllerTrackDequeued;

                IsSearching = false;
                IsContentUnavailable = true;

                // With no pending pause or cancellation, nothing more changes here and the row
                // stays idle and unavailable.
                if (IsPausing)
                {
                    IsPaused = false;
                    IsPausing = false;
                    return;
                }

                if (IsCancellation)
                {
                    IsCancellation = false;
                    return;
                }
            }
        }

        /// <summary>
        /// Called when content load controller content info loaded.
        /// </summary>
        /// <param name="track">The track.</param>
        /// <param name="contentInfos">The content infos.</param>
        private void OnContentLoadControllerContentInfoLoaded(ITrack track, IEnumerable<IContentInfo> contentInfos)
        {
            // Successful search path: the content infos are stored on the track and, unless a
            // pause or stop arrived meanwhile, the download starts at once to the path
            // TryStartDownloading or RetryDownloadExecute already set.
            lock (_stateChangingLock)
            {
                if (track != _track.NativeTrack)
                {
                    return;
                }

                _contentLoadController.ContentInfoLoaded -= OnContentLoadControllerContentInfoLoaded;
                _contentLoadController.TrackLoadingErrorOccurred -= OnContentLoadControllerTrackLoadingErrorOccurred;
                _contentLoadController.TrackDequeued -= OnContentLoadControllerTrackDequeued;

                // A null or empty result is handled the same way as a loading error.
                if (contentInfos == null || contentInfos.FirstOrDefault() == null)
                {
                    IsSearching = false;
                    IsContentUnavailable = true;

                    if (IsPausing)
                    {
                        IsPaused = false;
                        IsPausing = false;
                        return;
                    }

                    if (IsCancellation)
                    {
                        IsCancellation = false;
                        return;
                    }

                    return;
                }
                IsContentUnavailable = false;

                _track.AppendContentInfo(contentInfos);

                // A pause during searching keeps the found infos, so ResumeDownloadExecute later
                // goes straight to StartDownloading without searching again.
                if (IsPausing)
                {
                    IsPaused = true;
                    IsSearching = false;
                    IsPausing = false;
                    return;
                }

                if (IsCancellation)
                {
                    IsSearching = false;
                    IsCancellation = false;
                    return;
                }

                // StartDownloading runs before IsSearching is cleared, so IsQueued or
                // IsDownloading is already set and the aggregate state stays Dowloading instead of
                // passing through Idle.
                StartDownloading();
                IsSearching = false;
            }
        }

        /// <summary>
        /// Called when downloader property changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void OnDownloaderPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // A null _download means this instance has already detached, so the event is stale and
            // ignored.
            lock (_stateChangingLock)
            {
                if (_download == null)
                {
                    return;
                }

                if (args.PropertyName == "State") //States of downloader
                {
                    // Working also arrives after ResumeDownloadExecute resumes a paused
                    // downloader, which leaves IsPaused set until this point. A queued download
                    // moving to active also lands here.
                    if (_download.Downloader.State == ContentDownloaderState.Working)
                    {
                        OnDownloadStarted();
                        // Order matters for RegisterMyState: coming from the queue, clearing
                        // IsQueued before setting IsDownloading reports Dowloading to Idle and
                        // then Idle to Dowloading. OnDownloadStarted above also runs again on
                        // every resume.
                        IsQueued = false;
                        IsDownloading = true;
                        IsPaused = false;
                        IsPausing = false;
                        return;
                    }
                    // Confirms a pause requested through PauseDownloadExecute, and clearing
                    // IsPausing reopens commands. IsPaused is set before IsDownloading is cleared,
                    // so the aggregate state moves straight from Dowloading to Paused.
                    if (_download.Downloader.State == ContentDownloaderState.Paused)
                    {
                        IsPaused = true;
                        IsPausing = false;
                        IsDownloading = false;
                        return;
                    }
                    // Removes the download from the manager and detaches, leaving the row idle
                    // with progress reset; unlike DoStop, no file is deleted in this branch.
                    if (_download.Downloader.State == ContentDownloaderState.Canceled)
                    {
                        _downloadManager.Remove(_download);
                        DetachFromDownload();
                        IsQueued = false;
                        IsDownloading = false;
                        IsPaused = false;
                        IsPausing = false;
                        Progress = 0;
                        return;
                    }
                    // Detaching first means later events from this downloader are ignored; the
                    // history entry, when present, then supplies the final path and the real size.
                    if (_download.Downloader.State == ContentDownloaderState.Finished)
                    {
                        GetAdvancedDataString();
                        _downloadManager.Remove(_download);
                        DetachFromDownload();
                        var downloadedContent = _historyStorage.Find(_track.NativeTrack);
                        if (downloadedContent != null)
                        {
                            DownloadingFilePath = downloadedContent.Path;
                            _track.AppendContentInfo(new[] {downloadedContent});
                            FileSize = downloadedContent.Size;
                        }
                        OnDownloadCompleted();
                        IsFinished = true;
                        IsQueued = false;
                        IsDownloading = false;
                        IsPaused = false;
                        IsPausing = false;
                        Progress = 0;

                        // Tags are written to DownloadingFilePath, which holds the history path
                        // when an entry was found and otherwise the path chosen at start.
                        Id3TagWriter.Write(DownloadingFilePath, _track);
                        if (_isSingleTrackDownloadingStart)
                        {
                            _analyticsSender.SendEventTrackDownloadingFinished(_track.NativeTrack.ArtistName, _track.Name);
                        }
                    }
                    else if (_download.Downloader.State == ContentDownloaderState.FinishedWithError)
                    {
                        // IsFinishedWithError stays set until the next start or retry clears it.
                        // DoStop detaches, removes the download from the manager and deletes the
                        // partial file unless that file was already there before the start.
                        GetAdvancedDataString();
                        IsFinishedWithError = true;
                        Progress = 0;
                        DoStop();
                        _analyticsSender.SendEventTrackDownloadingError(_track.NativeTrack.ArtistName, _track.Name);
                    }
                }
                else if (args.PropertyName == "Rate")
                {
                    // Rate and progress updates are dropped once the row is finished.
                    if (!IsFinished)
                    {
                        Rate = _download.Downloader.Rate;
                    }
                }
                else if (args.PropertyName == "Progress")
                {
                    if (!IsFinished)
                    {
                        Progress = _download.Downloader.Progress;
                    }
                }
            }
        }

        /// <summary>
        /// Called when track property changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void OnTrackPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only clears the unavailable flag and never sets it; the load handlers are what set
            // it.
            lock (_stateChangingLock)
            {
                if (args.PropertyName == "ContentInfos")
                {
                    if (_track.ContentInfos != null && _track.ContentInfos.FirstOrDefault() != null)
                    {
                        IsContentUnavailable = false;
                    }
                }
            }
        }

        /// <summary>
        /// Executes start download command.
        /// </summary>
        private void StartDownloadExecute(string path)
        {
            // TryStartDownloading is also public for callers outside the command, and only a start
            // through this command is counted for analytics.
            if (TryStartDownloading(path))
            {
                _analyticsSender.SendEventTrackDownloadingStarted(_track.NativeTrack.ArtistName, _track.Name);
                _isSingleTrackDownloadingStart = true;
            }
        }

        /// <summary>
        /// Tries the start downloading.
        /// </summary>
        /// <returns></returns>
        public bool TryStartDownloading(string path)
        {
            // Returns true when a search or a download began, and false when the current state
            // forbids a start or no target path can be found.
            lock (_stateChangingLock)
            {
                // Any active, paused, queued or finished state, or a pending pause or
                // cancellation, rejects the start.
                if (!CanAcceptCommands || IsFinished || IsDownloading || IsPaused || IsQueued || IsSearching)
                {
                    return false;
                }
                // The error flag is cleared before the path check, so even a start that fails on
                // the path clears an earlier error.
                IsFinishedWithError = false;

                // The path is chosen now even when a search comes first; the content-loaded
                // handler later starts the download to this same path.
                DownloadingFilePath = DownloadPathProvider.GetTrackDownloadPath(_applicationContext, _track, path);
                if (string.IsNullOrEmpty(DownloadingFilePath))
                {
                    return false;
                }

                // With no usable content info, the search is started and the download begins later
                // from OnContentLoadControllerContentInfoLoaded.
                if (_track.ContentInfos == null || _track.ContentInfos.FirstOrDefault() == null)
                {
                    StartContentSearching();
                    return true;
                }

                StartDownloading();
                return true;
            }
        }

        /// <summary>
        /// Executes retry download command.
        /// </summary>
        private void RetryDownloadExecute()
        {
            // Same gates as TryStartDownloading, but it keeps the earlier DownloadingFilePath
            // instead of asking DownloadPathProvider again, and reports no result.
            lock (_stateChangingLock)
            {
                if (!CanAcceptCommands || IsFinished || IsDownloading || IsPaused || IsQueued || IsSearching)
                {
                    return;
                }
                IsFinishedWithError = false;

                if (string.IsNullOrEmpty(DownloadingFilePath))
                {
                    return;
                }

                if (_track.ContentInfos == null || _track.ContentInfos.FirstOrDefault() == null)
                {
                    StartContentSearching();
                    return;
                }

                StartDownloading();
            }
        }

        /// <summary>
        /// Executes pause download command.
        /// </summary>
        private void PauseDownloadExecute()
        {
            // Pausing takes one of three routes. A live downloader is paused on a pool thread and
            // confirmed by its Paused state event. A queued download is pulled from the manager
            // and paused at once. A search is removed from the content load controller and
            // finished by one of the load handlers.
            lock (_stateChangingLock)
            {
                // Requires open commands, no pause already in effect, and an active download,
                // search or queue entry.
                if (!CanAcceptCommands || IsPaused || !(IsDownloading || IsSearching || IsQueued))
                {
                    return;
                }

                // Closes further commands until the pause resolves; the queued route below clears
                // it again itself.
                IsPausing = true;

                if (IsDownloading)
                {
                    // Runs off the caller's thread so the lock is not held during Pause; the
                    // result arrives through OnDownloaderPropertyChanged.
                    Task.Factory.StartNew(() =>
                                              {
                                                  try
                                                  {
                                                      _download.Downloader.Pause();
                                                  }
                                                  catch (Exception exception)
                                                  {
                                                      _logger.Error("Pause error: {0}", exception.ToString());
                                                  }
                                              });
                    return;
                }
                if (IsQueued)
                {
                    // Captured before DetachFromDownload nulls _download, since the task may run
                    // after that.
                    var dw = _download;
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            _downloadManager.ForceRemove(dw);
                        }
                        catch (Exception exception)
                        {
                            _logger.Error("ForceRemove error: {0}", exception.ToString());
                        }
                    });
                    // The row is detached and marked paused without waiting for the removal, so
                    // ResumeDownloadExecute later finds no _download and starts a fresh download.
                    DetachFromDownload();
                    IsQueued = false;
                    IsPaused = true;
                    IsPausing = false;
                    return;
                }
                // IsPausing stays set here until one of the three load handlers for this track
                // reports the outcome.
                if (IsSearching)
                {
                    _contentLoadController.Remove(_track.NativeTrack);
                }
            }
        }

        /// <summary>
        /// Executes resume download command.
        /// </summary>
        private void ResumeDownloadExecute()
        {
            lock (_stateChangingLock)
            {
                // Resume needs open commands and IsPaused. Without a live download it clears
                // IsPaused itself and then searches or downloads anew, reusing
                // DownloadingFilePath.
                if (!CanAcceptCommands || !IsPaused)
                {
                    return;
                }

                // A live _download means the pause happened mid-download, so the same downloader
                // is resumed. Without one, the pause happened while queued or searching.
                if (_download != null)
                {
                    _download.Downloader.Resume();
                    return;
                }

                // A pause during searching that ended through a dequeue left no infos, so the
                // search starts over.
                if (_track.ContentInfos == null || _track.ContentInfos.FirstOrDefault() == null)
                {
                    IsPaused = false;
                    StartContentSearching();
                    return;
                }

                IsPaused = false;
                StartDownloading();
            }
        }

        /// <summary>
        /// Executes open folder command.
        /// </summary>
        private void OpenFolderExecute()
        {
            // Opens Explorer on the folder, selecting the file when it still exists. Nothing
            // happens unless the row is finished and the folder exists, and a failure to launch is
            // ignored.
            lock (_stateChangingLock)
            {
                if (!IsFinished)
                {
                    return;
                }

                var folder = Path.GetDirectoryName(DownloadingFilePath);
                if (!String.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    var file = DownloadingFilePath;
                    var argument = folder;
                    if (File.Exists(file))
                    {
                        file = "\"" + file;
                        argument = @"/select, " + file;
                    }

                    try
                    {
                        Process.Start("explorer.exe", argument);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Executes stop download command.
        /// </summary>
        private void StopDownloadExecute()
        {
            // Stop follows the same split as resume: a live download goes through DoStop, a pause
            // taken while queued or searching only needs IsPaused cleared, and otherwise a search
            // in progress is cancelled through the content load controller.
            lock (_stateChangingLock)
            {
                if (!CanAcceptCommands || !(IsPaused || IsQueued || IsSearching || IsDownloading))
                {
                    return;
                }

                if (_download != null)
                {
                    DoStop();
                    return;

                }

                if (IsPaused)
                {
                    IsPaused = false;
                    return;
                }

                // IsCancellation closes commands until a load handler for this track clears it.
                IsCancellation = true;
                _contentLoadController.Remove(_track.NativeTrack);
            }
        }

        /// <summary>
        /// Opens a modal share window for the track; the window closes itself from
        /// OnShareTracksViewModelPropertyChanged once a sharing link or completion is reported.
        /// </summary>
        private void ShareExecute()
        {
            if (_shareTracksViewModel == null)
            {
                _shareTracksViewModel = new ShareTracksViewModel(_applicationContext, _track);
            }

            _shareTracksViewModel.PropertyChanged += OnShareTracksViewModelPropertyChanged;
            _shareTracksView = new ShareTracksView();
            _shareTracksView.Owner = Application.Current.MainWindow;
            _shareTracksView.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _shareTracksView.DataContext = _shareTracksViewModel;
            // Processing starts before ShowDialog, which blocks until the window closes;
            // Deinitialize then runs after every close, whatever closed the window.
            _shareTracksViewModel.Process();
            _shareTracksView.ShowDialog();
            _shareTracksViewModel.Deinitialize();
        }

        /// <summary>
        /// Closes the share window when a non-empty SharingLink or a true IsDone arrives; other
        /// property changes are ignored.
        /// </summary>
        private void OnShareTracksViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SharingLink")
            {
                var shareTracksViewModel = sender as ShareTracksViewModel;
                if (shareTracksViewModel != null && !string.IsNullOrEmpty(shareTracksViewModel.SharingLink))
                {
                    _shareTracksView.Close();
                }
            }

            if (e.PropertyName == "IsDone")
            {
                var shareTracksViewModel = sender as ShareTracksViewModel;
                if (shareTracksViewModel != null && shareTracksViewModel.IsDone)
                {
                    _shareTracksView.Close();
                }
            }
        }

        /// <summary>
        /// Starts the content searching.
        /// </summary>
        private void StartContentSearching()
        {
            // The three outcome handlers are subscribed before the track is enqueued, so an
            // outcome raised for it is not missed; each handler unsubscribes all three.
            IsSearching = true;

            _contentLoadController.ContentInfoLoaded += OnContentLoadControllerContentInfoLoaded;
            _contentLoadController.TrackLoadingErrorOccurred += OnContentLoadControllerTrackLoadingErrorOccurred;
            _contentLoadController.TrackDequeued += OnContentLoadControllerTrackDequeued;
            _contentLoadController.Enqueue(_track.NativeTrack, false);
        }

        /// <summary>
        /// Callers check first that the track has content infos. The first content info is used as
        /// the source, and nothing is added to the manager when it is null.
        /// </summary>
        private void StartDownloading()
        {
            _download = new Download {Info = _track.ContentInfos.FirstOrDefault()};
            _download.Track = _track.NativeTrack;
            if (_download.Info != null)
            {
                _download.TargetPath = DownloadingFilePath;
                // Recorded so DoStop can leave a file that was already at the target path before
                // this start.
                _existingFilePath = File.Exists(DownloadingFilePath) ? DownloadingFilePath : null;
                // A true result marks the download queued, awaiting a Working state event; false
                // marks it downloading at once and raises DownloadStarted here.
                if (_downloadManager.Add(_download))
                {
                    IsQueued = true;
                }
                else
                {
                    OnDownloadStarted();
                    IsDownloading = true;
                }

                // Attached after Add, and removed again by DetachFromDownload.
                _download.Downloader.PropertyChanged += OnDownloaderPropertyChanged;
            }
        }

        /// <summary>
        /// Stops the live download without blocking: the flags are cleared at once on the caller's
        /// thread, while removal, stopping and cleanup of the partial file run on a pool thread.
        /// </summary>
        private void DoStop()
        {
            if (_download != null)
            {
                // Local copies keep the task working on this download even after
                // DetachFromDownload and a possible new start replace the fields.
                var download = _download;
                var existingFilePath = _existingFilePath;

                // Detaching first means later state events from this downloader, including any
                // raised by Stop, are ignored by this instance.
                DetachFromDownload();

                Task.Factory.StartNew(() =>
                                          {
                                              try
                                              {
                                                  _downloadManager.ForceRemove(download);
                                                  download.Downloader.Stop();
                                                  // The downloader stops at its next check, and only then is its file complete.
                                                  SpinWait.SpinUntil(() => download.Downloader.State != ContentDownloaderState.Working && download.Downloader.State != ContentDownloaderState.Paused, 10000);

                                                  // Deletes the target only when it was not present
                                                  // before the start; when the wait above times out
                                                  // after 10000 ms, the delete is still tried with
                                                  // retries.
                                                  if (download.TargetPath != existingFilePath && File.Exists(download.TargetPath))
                                                  {
                                                      WaitForFileAndDelete(download.TargetPath);
                                                  }
                                              }
                                              catch
                                              {
                                              }
                                          });

                IsQueued = false;
                IsPaused = false;
                IsPausing = false;
                IsDownloading = false;
                Progress = 0;
            }
        }

        /// <summary>
        /// The only place _download is cleared; unhooking first keeps the old downloader's events
        /// from reaching this instance.
        /// </summary>
        private void DetachFromDownload()
        {
            if (_download != null)
            {
                _download.Downloader.PropertyChanged -= OnDownloaderPropertyChanged;
                _download = null;
            }
        }

        /// <summary>
        /// Makes up to 40 attempts, sleeping 250 ms after each failure, so a locked file is retried
        /// for about 10 seconds. A missing file ends the loop at once, and after a successful
        /// delete the next attempt finds the file gone and returns.
        /// </summary>
        private void WaitForFileAndDelete(string file)
        {
            int attempt = 0;
            while (attempt++ < 40)
            {
                try
                {
                    if (!File.Exists(file))
                    {
                        return;
                    }

                    File.Delete(file);
                }
                catch
                {
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Example: a 3-minute track gives 196608 × 180 / 8 = 4423680 bytes. A zero duration is
        /// treated as unknown and falls back to the fixed figure.
        /// </summary>
        private double CalculateEstimatedSize()
        {
            if (_track.Duration == TimeSpan.Zero)
            {
                return 5898240; //5.625 megabytes in bytes
            }
            else
            {
                return _averageBitrate*_track.Duration.TotalSeconds/8;
            }
        }

        /// <summary>
        /// Commands are accepted only when neither a pause nor a cancellation is waiting for the
        /// event that confirms it.
        /// </summary>
        private void UpdateCanAcceptCommands()
        {
            CanAcceptCommands = !_isPausing && !_isCancellation;
        }


        /// <summary>
        /// Copies the finished file into folder under the default track name; the source file stays
        /// where it is.
        /// </summary>
        private void TryMoveTrackToFolder(string folder)
        {
            var downloadedFilePath = DownloadingFilePath;

            // Without DownloadingFilePath, the path comes from the first content info when it is
            // local, otherwise from the history entry.
            if (string.IsNullOrEmpty(downloadedFilePath))
            {
                IContentInfo item = _track.ContentInfos.FirstOrDefault();
                if (item == null || !(item is LocalContentInfo))
                {
                    item = _historyStorage.Find(_track.NativeTrack);
                }

                downloadedFilePath = ((LocalContentInfo) item).Path;

                if (string.IsNullOrEmpty(downloadedFilePath))
                {
                    return;
                }
            }

            var defaultTrackPath = Path.Combine(folder, DownloadPathProvider.GetTrackDefaultName(_track));

            // Nothing is copied when source and target resolve to the same full path, compared
            // without regard to case.
            if (String.Compare(Path.GetFullPath(downloadedFilePath), Path.GetFullPath(defaultTrackPath), true) == 0)
            {
                return;
            }

            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // File.Copy without overwrite throws when the target exists; that failure, like
                // one creating the folder, is swallowed.
                File.Copy(downloadedFilePath, defaultTrackPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Broadcast handlers run the command bodies directly, so the same guards and locking apply
        /// as for a user command.
        /// </summary>
        private void OnDownloadStateControllerPauseAll()
        {
            PauseDownloadExecute();
        }

        private void OnDownloadStateControllerResumeAll()
        {
            ResumeDownloadExecute();
        }

        private void OnDownloadStateControllerCancelAll()
        {
            StopDownloadExecute();
        }

        /// <summary>
        /// Maps the four activity flags to one aggregate state: searching, queued or downloading
        /// counts as Dowloading, otherwise paused counts as Paused, otherwise Idle. Only a change
        /// is reported, passing both the previous and the new state. The two parameters are not
        /// read.
        /// </summary>
        private void RegisterMyState(string name = null, object value = null)
        {
            DownloadStateController.DownloadState t;

            if (IsSearching || IsQueued || IsDownloading)
            {
                t = DownloadStateController.DownloadState.Dowloading;
            }
            else if (IsPaused)
            {
                t = DownloadStateController.DownloadState.Paused;
            }
            else
            {
                t = DownloadStateController.DownloadState.Idle;
            }

            if (t != _previousState)
            {
                _downloadStateController.RegisterDownloadState(_previousState, t);
                _previousState = t;
            }
        }

        /// <summary>
        /// Builds an analytics string that starts with "adat=". For a YouTube downloader it adds
        /// the entry's selector info, buy flag, title similarity and duration difference, or a
        /// NotFound marker when there is no entry; other downloaders get an UnknownDownloader
        /// marker. It then appends "&amp;" and the artist and track pair. With no download or
        /// downloader it returns only that pair.
        /// </summary>
        private string GetAdvancedDataString()
        {
            if (_download == null || _download.Downloader == null)
            {
                return _trackDataString;
            }
            var ydw = _download.Downloader as YoutubeContentDownloader;
            var sb = new StringBuilder("adat=");
            if (ydw != null)
            {
                var yve = ydw.YoutubeVideoEntry;
                if (yve == null)
                {
                    sb.Append(ContentSelectorInfo.NotFound);
                }
                else
                {
                    sb.Append(yve.ContentSelectorInfo);
                    sb.AppendFormat(",{0},{1:2F},{2}", yve.CanBuyContent, yve.TitleSimilarity, yve.DurationDifference);
                }
            }
            else
            {
                sb.Append(ContentSelectorInfo.UnknownDownloader);
            }
            if (!string.IsNullOrEmpty(_trackDataString))
            {
                sb.Append("&");
                sb.Append(_trackDataString);
            }
            return sb.ToString();
        }

        #endregion Logic
    }
}
