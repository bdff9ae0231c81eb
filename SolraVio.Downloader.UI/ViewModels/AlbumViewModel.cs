/*
 * Presents one album to the UI: it mirrors an Album model's name, artist, year, cover and tracks
 * into bindable properties and keeps one TrackViewModel per track, with relevant tracks placed
 * first. A whole-album download resolves a target folder, may run an album info search, and then,
 * on the main dispatcher, starts or copies every track into that folder; tracks added after that
 * point are started as they arrive. Each track download's property changes feed Update, which
 * recomputes counters, status flags and command availability under a lock. Pause, resume and
 * cancel fan out to the per-track commands and block further commands until the track states
 * settle. The share commands build Twitter and Facebook share links from translated text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Search.Requests;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.SCollector.GoogleAnalytics;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Tools;
using Microsoft.Win32;
using GoCartMonad;
using System.Collections;
using Form = System.Windows.Forms.Form;
using System.Text.RegularExpressions;


namespace SolraVio.Downloader.UI.ViewModels
{
    /// <summary>
    /// Track downloads report through PropertyChanged, so the album-level state here is recomputed
    /// from the track states rather than updated step by step.
    /// </summary>
    public class AlbumViewModel : UiSyncedViewModel
    {
        #region Fields


        /// <summary>
        /// Format placeholders: {0} is the shared site, {1} the message text, {2} the account
        /// passed as via.
        /// </summary>
        private const string _twitterUrlShare = @"http://twitter.com/share?url={0}&text={1}&via={2}";
     
        /// <summary>
        /// Format placeholders: {0} link, {1} image, {2} title, {3} summary, filled in that order
        /// by ShareFacebookExecute.
        /// </summary>
        private const string _facebookUrlShare= @"http://www.facebook.com/sharer.php?s=100&p[url]={0}&p[images][0]={1}&p[title]={2}&p[summary]={3}";
       
        /// <summary>
        /// Image used for the Facebook share when the album has no LargeCoverUrl.
        /// </summary>
        private const string _pictureNoImageForFacebook = @"http://www.dravoto.com/share/defaultAlbumCoverImage.png";
        
        private const int WaitingTimeout = 10000;

        private string _artistName;

        private string _albumName;

        private int? _albumYear;

        /// <summary>
        /// Album folder chosen by DownloadExecute. While it is empty, DownloadCover and
        /// CheckIfAllTracksFailed do nothing, and OpenFolderExecute falls back to a finished
        /// track's folder.
        /// </summary>
        private string _folderToSave;

        private double _totalFilesSize;

        private readonly Album _album;

        /// <summary>
        /// Tracks that were already searching, queued or downloading when the album download
        /// started. When one of them reports IsFinished its result is copied into _folderToSave,
        /// and then it is removed from this list.
        /// </summary>
        private readonly List<TrackViewModel> _tracksToCopy;

        /// <summary>
        /// Set when an album download has been requested and the track search may still be running.
        /// Any terminal search callback then schedules the download, and
        /// ScheduleAlbumTracksForDownload clears the flag so the scheduling runs once.
        /// </summary>
        private bool _scheduleTracksForDownloadAfterFindAllTracks;

        private ObservableCollection<TrackViewModel> _trackViewModels;

        private int _downloadProgress;

        private int _downloadsCount;

        private int _downloadedCount;

        /// <summary>
        /// Recomputed by UpdateCounters: tracks that are neither finished nor failed nor
        /// unavailable. Zero, together with at least one finished track, makes IsDownloaded true.
        /// </summary>
        private int _totalToDownload;

        /// <summary>
        /// Tracks that are searching, queued, downloading or paused. It is counted only once the
        /// album download has started or a cancellation is pending; IsDownloading is this value
        /// being above zero.
        /// </summary>
        private int _activeDownloadsCount;

        /// <summary>
        /// Number of relevant tracks at the head of Tracks. It is also the index where a track that
        /// newly becomes relevant is moved.
        /// </summary>
        private int _relevantTracksCount;

        private DelegateCommand _openFolderCommand;

        private IApplicationContext _applicationContext;

        private bool _isDownloading;

        private bool _isDownloaded;

        private bool _isPaused;
        
        /// <summary>
        /// True between scheduling the album tracks and a cancel. While set, AddTrack starts new
        /// tracks and finished tracks in _tracksToCopy are copied.
        /// </summary>
        private bool _isDownloadStarted;

        private bool _isTracksInfoDownloading;

        private bool _isTracksInfoDownloaded;

        /// <summary>
        /// The three transition flags _isPausing, _isCancellation and _isStarting each make
        /// CanAcceptCommands false until UpdateStatus sees the track states settle.
        /// </summary>
        private bool _isPausing;

        private bool _isCancellation;

        private bool _isStarting;

        private bool _canAcceptCommands;

        /// <summary>
        /// In history mode the track info counts as already downloaded, so no album search is made.
        /// </summary>
        private bool _historyMode;

        private bool _isUnknownAlbum, _isUnknownArtist;

        private bool _isDownloadingAlbum;

        private DelegateCommand _downloadCommand;

        private DelegateCommand _pauseCommand;

        private DelegateCommand _resumeCommand;

        private DelegateCommand _cancelCommand;

        private DelegateCommand _moreTracksCommand;

        private DelegateCommand _shareTwitter;

        private DelegateCommand _shareFacebook;

        private DelegateCommand _searchArtistAlbums;

        /// <summary>
        /// Serializes Update, so counter and flag recomputation from several property-change
        /// callbacks does not interleave.
        /// </summary>
        private readonly object _updateLock;

        private readonly IHistoryViewModel _historyViewModel;

        private Bitmap _albumCover;

        private TrackViewModel _selectedTrack;

        private IBoomAnalyticsSender _analyticsSender;

        /// <summary>
        /// Ensures the finished analytics event is sent at most once for each DownloadExecute.
        /// </summary>
        private bool _downloadingWasStarted;

        private IEnumerable<string> _wordsToHighlight;

        private string _albumDataString;

        private bool _searchArtistTopAlbumsAvailable;

        #endregion


        #region Constructors and destructors
        

        /// <summary>
        /// Throws ArgumentNullException when album is null. historyViewModel and analyticsSender
        /// are stored without checks.
        /// </summary>
        public AlbumViewModel(IApplicationContext context, Album album, IHistoryViewModel historyViewModel, IBoomAnalyticsSender analyticsSender, bool historyMode = false)
            : base(context.GlobalContext.MainDispatcher)
        {
            if (album == null) throw new ArgumentNullException("album");
            if (context == null) throw new ArgumentNullException("context");
            _historyViewModel = historyViewModel;
            _updateLock = new object();

            _wordsToHighlight = new Collection<string>();

            _album = album;
            // The view model subscribes to the album, its tracks and the global CancelAll event.
            _album.PropertyChanged += OnAlbumPropertyChanged;
            _album.Tracks.CollectionChanged += OnTracksCollectionChanged;

            // Initial values go through the private setters, so each one raises its change
            // notification.
            AlbumName = _album.Name;
            ArtistName = _album.ArtistName;
            AlbumYear = _album.Year;
            AlbumCover = (_album.Cover != null) ? _album.Cover.NativeImage as Bitmap : null;
            IsUnknownAlbum = _album.IsUnknownAlbum;
            IsUnknownArtist = _album.IsUnknownArtist;
            _applicationContext = context;
            _tracksToCopy = new List<TrackViewModel>();

            _trackViewModels = new ObservableCollection<TrackViewModel>();
            // Subscribed before FillTracks, so every inserted track view model triggers Update.
            _trackViewModels.CollectionChanged += OnTrackViewModelsCollectionChanged;

            context.DownloadContext.DownloadStateController.CancelAll += OnDownloadStateControllerCancelAll;

            _historyMode = historyMode;
            _analyticsSender = analyticsSender;
            if (_historyMode)
            {
                IsTracksInfoDownloaded = true;
            }

            _albumDataString = string.Format("artist={0}&album={1}", _album.ArtistName, _album.Name);
            // Runs last because AddTrack reads ArtistName, WordsToHighlight, _applicationContext
            // and _historyViewModel, which must already be set.
            FillTracks();
        }


        #endregion


        #region Public properties

        public Album AlbumModel
        {
            get { return _album; }
        }

        public ObservableCollection<TrackViewModel> Tracks
        {
            get { return _trackViewModels; }
            // The equality checks in the setters below suppress change notifications when a value
            // is reassigned unchanged.
            private set
            {
                if (_trackViewModels == value)
                {
                    return;
                }
                _trackViewModels = value;
                NotifyPropertyChanged("Tracks");
            }
        }

        public bool AlbumPresentationNeeded
        {
            get { return _album.AlbumPresentationNeeded; }
        }

        public TrackViewModel SelectedTrack
        {
            get { return _selectedTrack; }
            set
            {
                if (_selectedTrack == value)
                {
                    return;
                }
                _selectedTrack = value;
                NotifyPropertyChanged("SelectedTrack");
            }
        }

        public Bitmap AlbumCover
        {
            get { return _albumCover; }
            private set
            {
                if (_albumCover == value) return;
                _albumCover = value;
                NotifyPropertyChanged("AlbumCover");
            }
        }

        public string ArtistName
        {
            get { return _artistName; }
            private set
            {
                if (_artistName == value)
                {
                    return;
                }
                _artistName = value;
                NotifyPropertyChanged("ArtistName");
            }
        }

        public string AlbumName
        {
            get { return _albumName; }
            private set
            {
                if (_albumName == value)
                {
                    return;
                }

                _albumName = value;
                NotifyPropertyChanged("AlbumName");
                // AlbumNameAndYear is derived, so it is re-notified whenever the name or the year
                // changes.
                NotifyPropertyChanged("AlbumNameAndYear");
            }
        }

        public string AlbumNameAndYear
        {
            get
            {
                    // Combines both values as "Name (Year)" when the Maybe lift yields a result,
                    // and otherwise falls back to AlbumName alone. For example, "Blue" with 2001
                    // gives "Blue (2001)".
                    return
                        Maybe<string>.LiftM2(new Maybe<string>(AlbumName), new Maybe<int?>(AlbumYear),
                                              (string albumName, int? albumYear) => albumName + " (" + albumYear + ")")
                        .CaseOf(s => s, () => AlbumName);
            }
        }

        public int? AlbumYear
        {
            get { return _albumYear; }
            private set
            {
                int? val = _albumYear;
                int? newVal = value;
                // Nullable equality is true when both values are null or both hold the same
                // number. In either case nothing is raised.
                if (val == newVal && val.HasValue == newVal.HasValue)
                {
                    return;
                }

                _albumYear = value;
                NotifyPropertyChanged("AlbumYear");
                NotifyPropertyChanged("AlbumNameAndYear");
            }
        }

        public IEnumerable<string> WordsToHighlight
        {
            get { return _wordsToHighlight; }
            set
            {
                if (_wordsToHighlight == value)
                {
                    return;
                }

                // Only tracks created after this assignment receive the new words, because
                // AddTrack copies the value at creation time.
                _wordsToHighlight = value;
                NotifyPropertyChanged("WordsToHighlight");
            }
        }

        public int DownloadsCount
        {
            get { return _downloadsCount; }
            set
            {
                if (_downloadsCount == value)
                {
                    return;
                }
                _downloadsCount = value;
                NotifyPropertyChanged("DownloadsCount");
            }
        }

        public int DownloadedCount
        {
            get { return _downloadedCount; }
            set
            {
                if (_downloadedCount == value)
                {
                    return;
                }
                _downloadedCount = value;
                NotifyPropertyChanged("DownloadedCount");
            }
        }

        public int RelevantTracksCount
        {
            get { return _relevantTracksCount; }
            set
            {
                if (_relevantTracksCount == value) return;
                _relevantTracksCount = value;
                NotifyPropertyChanged("RelevantTracksCount");
            }
        }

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

        public bool IsDownloaded
        {
            get { return _isDownloaded; }
            private set
            {
                if (_isDownloaded == value)
                {
                    return;
                }
                _isDownloaded = value;
                NotifyPropertyChanged("IsDownloaded");
            }
        }

        public bool IsDownloading
        {
            get { return _isDownloading; }
            private set
            {
                if (_isDownloading == value)
                {
                    return;
                }
                _isDownloading = value;
                NotifyPropertyChanged("IsDownloading");
            }
        }

        public bool IsDownloadingAlbum
        {
            get { return _isDownloadingAlbum; }
            set
            {
                if (_isDownloadingAlbum == value)
                {
                    return;
                }
                _isDownloadingAlbum = value;
                NotifyPropertyChanged("IsDownloadingAlbum");
            }
        }

        public bool IsPaused
        {
            get { return _isPaused; }
            private set
            {
                if (_isPaused == value)
                {
                    return;
                }
                _isPaused = value;
                NotifyPropertyChanged("IsPaused");
            }
        }

        public bool IsTracksInfoDownloading
        {
            get { return _isTracksInfoDownloading; }
            private set
            {
                if (_isTracksInfoDownloading == value)
                {
                    return;
                }
                _isTracksInfoDownloading = value;
                NotifyPropertyChanged("IsTracksInfoDownloading");
            }
        }

        public bool IsTracksInfoDownloaded
        {
            get { return _isTracksInfoDownloaded; }
            private set
            {
                if (_isTracksInfoDownloaded == value)
                {
                    return;
                }
                _isTracksInfoDownloaded = value;
                NotifyPropertyChanged("IsTracksInfoDownloaded");
            }
        }

        public int DownloadProgress
        {
            get { return _downloadProgress; }
            private set
            {
                if (_downloadProgress == value)
                {
                    return;
                }
                _downloadProgress = value;
                NotifyPropertyChanged("DownloadProgress");
            }
        }

        public double TotalFilesSize
        {
            get { return _totalFilesSize; }
            private set
            {
                if (_totalFilesSize == value)
                {
                    return;
                }
                _totalFilesSize = value;
                NotifyPropertyChanged("TotalFilesSize");
            }
        }

        public bool IsUnknownAlbum
        {
            get { return _isUnknownAlbum; }
            private set
            {
                if (_isUnknownAlbum == value)
                {
                    return;
                }
                _isUnknownAlbum = value;
                NotifyPropertyChanged("IsUnknownAlbum");
            }
        }

        public bool IsUnknownArtist
        {
            get { return _isUnknownArtist; }
            private set
            {
                if (_isUnknownArtist == value)
                {
                    return;
                }
                _isUnknownArtist = value;
                NotifyPropertyChanged("IsUnknownArtist");
            }
        }

        public bool SearchArtistTopAlbumsAvailable
        {
            // Always false for an unknown artist, whatever was set. A later change of
            // IsUnknownArtist does not re-notify this property.
            get { return _searchArtistTopAlbumsAvailable && !IsUnknownArtist; }
            set
            {
                if (_searchArtistTopAlbumsAvailable == value) { return; }
                _searchArtistTopAlbumsAvailable = value;
                NotifyPropertyChanged("SearchArtistTopAlbumsAvailable");
            }
        }

        #endregion


        #region Public commands

        public ICommand DownloadCommand
        {
            // Each command is created lazily on first access and reused afterwards. Each Execute
            // method checks its own guards.
            get { return _downloadCommand ?? (_downloadCommand = new DelegateCommand(DownloadExecute)); }
        }

        public ICommand PauseCommand
        {
            get { return _pauseCommand ?? (_pauseCommand = new DelegateCommand(PauseExecute)); }
        }

        public ICommand ResumeCommand
        {
            get { return _resumeCommand ?? (_resumeCommand = new DelegateCommand(ResumeExecute)); }
        }

        public ICommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new DelegateCommand(CancelExecute)); }
        }

        public ICommand OpenFolderCommand
        {
            get { return _openFolderCommand ?? (_openFolderCommand = new DelegateCommand(OpenFolderExecute)); }
        }

        public ICommand MoreTracksCommand
        {
            get { return _moreTracksCommand ?? (_moreTracksCommand = new DelegateCommand(MoreTracksExecute)); }
        }

        public ICommand ShareTwitter
        {
            get { return _shareTwitter ?? (_shareTwitter = new DelegateCommand(ShareTwitterExecute)); }
        }

        public ICommand ShareFacebook
        {
            get { return _shareFacebook ?? (_shareFacebook = new DelegateCommand(ShareFacebookExecute)); }
        }

        public ICommand SearchArtistAlbumsCommand
        {
            get { return _searchArtistAlbums ?? (_searchArtistAlbums = new DelegateCommand(SearchArtistAlbumsExecute)); }
        }


        #endregion


        #region Public events

        public event EventHandler ArtistTopAlbumsRequested;

        #endregion


        #region Event handling

        /// <summary>
        /// Keeps the view-model copies in step with the album model. The "LargeCoverUrl" case
        /// fetches the cover only after a download has begun, because the cover is saved into the
        /// album folder.
        /// </summary>
        private void OnAlbumPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Name":
                    AlbumName = _album.Name;
                    break;
                case "ArtistName":
                    ArtistName = _album.ArtistName;
                    break;
                case "Year":
                    AlbumYear = _album.Year;
                    break;
                case "Cover":
                    AlbumCover = (_album.Cover != null) ? _album.Cover.NativeImage as Bitmap : null;
                    break;
                case "LargeCoverUrl":
                    if (IsDownloading || IsDownloaded || IsPaused)
                    {
                        DownloadCover();
                    }
                    break;
            }
        }

        private void OnTracksCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Adds each new track and then sleeps 100 ms, which blocks the thread that
                    // raised the change for that long per track.
                    foreach (Track newTrack in e.NewItems)
                    {
                        AddTrack(newTrack);
                        Thread.Sleep(100);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Track oldTrack in e.OldItems)
                    {
                        RemoveTrack(oldTrack);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // Iterates a snapshot, because RemoveTrack removes items from Tracks.
                    foreach (TrackViewModel oldViewModel in Tracks.ToList())
                    {
                        RemoveTrack(oldViewModel.Track);
                    }
                    // After a reset, every view model is rebuilt from the album's current track
                    // list.
                    FillTracks();
                    break;
            }
        }

        private void OnTrackViewModelsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any insert, move or removal changes the counts, so the album state is recomputed.
            Update();
        }

        /// <summary>
        /// Only a change to a true IsRelevant is acted on. The view model moves to the end of the
        /// relevant block. For example, with RelevantTracksCount 2, a track at index 5 moves to
        /// index 2 and the count becomes 3.
        /// </summary>
        private void OnTrackPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "IsRelevant")
            {
                Track track = sender as Track;
                if (track != null && track.IsRelevant)
                {
                    TrackViewModel trackViewModel = Tracks.FirstOrDefault(item => item.Track == track);
                    if (trackViewModel != null)
                    {
                        int currentIndex = Tracks.IndexOf(trackViewModel);
                        Tracks.SyncMove(UiThreadDispatcher, currentIndex, RelevantTracksCount);
                        RelevantTracksCount++;
                    }
                }
            }
        }

        /// <summary>
        /// State and progress changes only recompute the album state. IsFinished also copies a
        /// pending result into the album folder, and failure states may delete an album folder left
        /// with no successful track.
        /// </summary>
        private void OnTrackDownloadViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "IsDownloading" ||
                args.PropertyName == "IsQueued" ||
                args.PropertyName == "IsSearching" ||
                args.PropertyName == "IsPaused" ||
                args.PropertyName == "Progress")
            {
                Update();
            }
            else if (args.PropertyName == "IsFinished")
            {
                Update();
                TrackViewModel trackViewModel = _tracksToCopy.FirstOrDefault(t => t.TrackDownloadViewModel == sender);
                if (trackViewModel != null)
                {
                    _tracksToCopy.Remove(trackViewModel);
                    // After a cancel, _isDownloadStarted is false and _tracksToCopy is empty, so
                    // no late finish is copied.
                    if (trackViewModel.TrackDownloadViewModel.IsFinished && _isDownloadStarted)
                    {
                        trackViewModel.TrackDownloadViewModel.CopyResultToFolder(_folderToSave);
                    }
                }
            }
            else if (args.PropertyName == "IsContentUnavailable" ||
                args.PropertyName == "IsFinishedWithError")
            {
                Update();
                CheckIfAllTracksFailed();
            }
        }

        #endregion


        #region Search related handlers

        /// <summary>
        /// Only the Completed handler marks the track info as downloaded. After an error, dequeue
        /// or cancel, MoreTracks can search again, and a pending album download proceeds with the
        /// tracks already known.
        /// </summary>
        private void OnAlbumSearchRequestErrorOccurred(SearchRequest searchRequest, Exception exception)
        {
            IsTracksInfoDownloading = false;
            UnsubscribeFromAlbumSearchRequest(searchRequest);
            if (_scheduleTracksForDownloadAfterFindAllTracks) // didn't find album tracks, try to download anyway
            {
                ScheduleAlbumTracksForDownload();
            }
        }

        private void OnAlbumSearchRequestCompleted(SearchRequest searchRequest, bool final)
        {
            IsTracksInfoDownloading = false;
            IsTracksInfoDownloaded = true;
            UnsubscribeFromAlbumSearchRequest(searchRequest);
            if (_scheduleTracksForDownloadAfterFindAllTracks)
            {
                ScheduleAlbumTracksForDownload();
            }
        }

        private void OnAlbumSearchRequestDequeued(SearchRequest searchRequest)
        {
            IsTracksInfoDownloading = false;
            UnsubscribeFromAlbumSearchRequest(searchRequest);
            if (_scheduleTracksForDownloadAfterFindAllTracks)
            {
                ScheduleAlbumTracksForDownload();
            }
        }

        private void OnAlbumSearchRequestCancelled(SearchRequest searchRequest)
        {
            IsTracksInfoDownloading = false;
            UnsubscribeFromAlbumSearchRequest(searchRequest);
            if (_scheduleTracksForDownloadAfterFindAllTracks)
            {
                ScheduleAlbumTracksForDownload();
            }
        }

        #endregion


        private void DownloadExecute()
        {
            // The download is refused while commands are blocked or the album is already
            // downloading or downloaded.
            if (!CanAcceptCommands || IsDownloading || IsDownloaded) return;

            _folderToSave = DownloadPathProvider.GetAlbumDownloadPath(_applicationContext, _album);
            // When no path is resolved, the method returns before any state changes, so the album
            // stays idle.
            if (string.IsNullOrEmpty(_folderToSave)) { return; }
            // _isStarting blocks commands until UpdateStatus sees at least one active track.
            _isStarting = true;
            UpdateCanAcceptCommands();
            FindAllTracksAndScheduleAlbumTracksForDownload();

            IsDownloadingAlbum = true;
            _downloadingWasStarted = true;
            _analyticsSender.SendEventStartedDownloadingAll(_album.ArtistName, _album.Name);
        }

        /// <summary>
        /// The flag is set before the search starts, so whichever search callback fires first
        /// schedules the download.
        /// </summary>
        private void FindAllTracksAndScheduleAlbumTracksForDownload()
        {
            _scheduleTracksForDownloadAfterFindAllTracks = true;
            // The download is scheduled directly when the info is already known or no info search
            // controller exists.
            if (IsTracksInfoDownloaded || _applicationContext.SearchContext.InfoSearchController == null)
            {
                ScheduleAlbumTracksForDownload();
            }
            else
            {
                FindAllTracks();
            }
        }

        private void ScheduleAlbumTracksForDownload()
        {
            // Runs on the main dispatcher. The flag check drops repeated scheduling, because only
            // the first invocation finds the flag still set.
            _applicationContext.GlobalContext.MainDispatcher.BeginInvoke(new Action(() =>
                {
                if (!_scheduleTracksForDownloadAfterFindAllTracks) return;

                _scheduleTracksForDownloadAfterFindAllTracks = false;
                // Setting this first makes tracks added by a late search result start through
                // AddTrack.
                _isDownloadStarted = true;

                foreach (TrackViewModel trackViewModel in Tracks)
                    StartDownloadTrack(trackViewModel);

                DownloadCover();
                // Handles an album whose tracks are all already failed or unavailable.
                CheckIfAllTracksFailed();
            }));
        }

        private void PauseExecute()
        {
            // Only searching, queued or downloading tracks are paused. IsPaused becomes true once
            // UpdateStatus sees every pending track paused.
            if (!CanAcceptCommands || IsPaused) return;

            _isPausing = true;
            UpdateCanAcceptCommands();
            foreach (TrackViewModel trackViewModel in Tracks)
            {
                TrackDownloadViewModel trackDownloadViewModel = trackViewModel.TrackDownloadViewModel;
                if (trackDownloadViewModel.IsSearching || trackDownloadViewModel.IsQueued
                        || trackDownloadViewModel.IsDownloading)
                {
                    trackDownloadViewModel.PauseDownload.Execute(null);
                }
            }
        }

        private void ResumeExecute()
        {
            // Resumes only the paused tracks. UpdateStatus clears _isStarting and IsPaused once a
            // track becomes active again.
            if (!CanAcceptCommands || !IsPaused) return;

            _isStarting = true;
            UpdateCanAcceptCommands();
            foreach (TrackViewModel trackViewModel in Tracks)
            {
                if (trackViewModel.TrackDownloadViewModel.IsPaused)
                {
                    trackViewModel.TrackDownloadViewModel.ResumeDownload.Execute(null);
                }
            }
        }

        private void CancelExecute()
        {
            // A cancel is accepted only while at least one track is active. CancelAll from the
            // download controller goes through the same path and the same guard.
            if (!CanAcceptCommands || !IsDownloading) return;
            // Clearing _isDownloadStarted and _tracksToCopy stops late finishes from being copied
            // and new tracks from being started. _isCancellation keeps commands blocked until no
            // track is active. A cancelled album is no longer paused.
            _isCancellation = true;
            _isDownloadStarted = false;
            _tracksToCopy.Clear();
            IsPaused = false;
            UpdateCanAcceptCommands();
            foreach (TrackViewModel trackViewModel in Tracks)
            {
                // Finished tracks are left alone, so files already downloaded stay in place.
                if (!trackViewModel.TrackDownloadViewModel.IsFinished)
                    trackViewModel.TrackDownloadViewModel.StopDownload.Execute(null);
            }
        }

        private void ShareTwitterExecute()
        {
            string messageForTwitter = (string)_applicationContext.GlobalContext.TranslationManager.Translate("msgTwitterShareText");

            // The translated text is a format string whose first placeholder receives the
            // length-limited album and artist text.
            messageForTwitter = string.Format(messageForTwitter, CheckLengthMessageTwitter());

            string via = "DravotoYoutubeToMp3Converter";
            string urlShare = "dravoto.com";

            // Process.Start with a URL opens it through the shell's default handler.
            Process.Start(string.Format(_twitterUrlShare, urlShare, messageForTwitter, via));
        }

        /// <summary>
        /// Builds "Album (Year)&lt;joiner&gt;Artist", where the joiner is the first
        /// whitespace-enclosed word of the translated link name, including its spaces, or empty if
        /// none matches. It then shortens the text to fit 65 characters.
        /// </summary>
        private string CheckLengthMessageTwitter()
        {
            string messageLinkName = (string)_applicationContext.GlobalContext.TranslationManager.Translate("msgFacebookShareLinkName");
            Regex regex = new Regex(@"\s\w*\s");
            System.Text.RegularExpressions.Match match = regex.Match(messageLinkName);
            string albumName = AlbumName;
            string formatMessage = albumName + " (" + AlbumYear + ")" + match + ArtistName;
            if (!_albumYear.HasValue)
            {
                formatMessage = albumName + match + ArtistName;
            }

            // A text of exactly 65 characters returns immediately with the last three characters
            // of the album name removed.
            if (formatMessage.Length == 65)
            {
                return (formatMessage = albumName.Remove(albumName.Length - 3) + match + ArtistName);
            }

            bool isYearRemoved = false;

            // The year is dropped first, then the album name is trimmed one character at a time.
            // For example, with no year, a 60-character album, a 4-character joiner and a
            // 10-character artist (74 in total), trimming reaches 51 album characters (65 in
            // total) and returns 48 characters plus "..." plus the joiner and artist.
            while (formatMessage.Length > 65)
            {
                if (_albumYear.HasValue && !isYearRemoved)
                {
                    formatMessage = albumName + match + ArtistName;
                    isYearRemoved = true;

                    if (formatMessage.Length == 65)
                    {
                        return (formatMessage = albumName.Remove(albumName.Length - 3) + match + ArtistName);
                    }
                }

                albumName = albumName.Remove(albumName.Length - 1);
                formatMessage = albumName + match + ArtistName;

                if (formatMessage.Length == 65)
                {
                    return (formatMessage = albumName.Remove(albumName.Length - 3) + "..." + match + ArtistName);
                }
            }

            // Only this fall-through result is passed through RemoveIncorrectCharactersUrl. The
            // early returns above are not.
            return RemoveIncorrectCharactersUrl(formatMessage);
        }

        private string RemoveIncorrectCharactersUrl(string url)
        {
            // "%" is replaced first, so the "%" signs added by the later replacements are not
            // escaped again. For example, "A&B" becomes "A%26B" rather than "A%2526B".
            return url.Replace("%", "%25").Replace("\"", "%22").Replace(@"\", "%5C").Replace("&", "%26");
        }

        private void ShareFacebookExecute()
        {
            string messageFacebookCaption = (string)_applicationContext.GlobalContext.TranslationManager.Translate("msgFacebookShareCaption");

            string shareText = (string)_applicationContext.GlobalContext.TranslationManager.Translate("msgFacebookShareText");

            string linkName = (string)_applicationContext.GlobalContext.TranslationManager.Translate("msgFacebookShareLinkName");
            string culture = (string)_applicationContext.GlobalContext.TranslationManager.Translate("cultureRedirect");

            // The translated link name takes the album as {0}, the year in parentheses or an empty
            // string as {1}, and the artist as {2}.
            if (!_albumYear.HasValue)
            {
                linkName = string.Format(linkName, AlbumName, "", ArtistName);
                linkName = RemoveIncorrectCharactersUrl(linkName);
            }
            else
            {
                linkName = string.Format(linkName, AlbumName, "(" + AlbumYear + ")", ArtistName);
                linkName = RemoveIncorrectCharactersUrl(linkName);
            }

            string imagePath = _album.LargeCoverUrl;

            if (string.IsNullOrEmpty(_album.LargeCoverUrl))
            {
                imagePath = _pictureNoImageForFacebook;
            }
            string base_path = @"http://www.dravoto.com/";
            // A non-empty culture translation adds a culture segment to the shared link's path.
            if (!string.IsNullOrEmpty(culture))
            {
                base_path = string.Format(@"http://www.dravoto.com/{0}/", culture);
            }

            Process.Start(string.Format(_facebookUrlShare,base_path, imagePath, linkName, messageFacebookCaption));
        }

        private void OpenFolderExecute()
        {
            // The stored album folder is preferred. Otherwise the folder of the first finished
            // track is used, and nothing opens if neither exists.
            if (!CanAcceptCommands) { return; }
            string dirFolder = null;
            if (!string.IsNullOrEmpty(_folderToSave))
            {
                dirFolder = _folderToSave;
            }
            else
            {
                TrackViewModel trackViewModel = Tracks.FirstOrDefault(t => t.TrackDownloadViewModel.IsFinished);
                if (trackViewModel != null)
                {
                    dirFolder = trackViewModel.TrackDownloadViewModel.GetFileFolderPathIfExist();
                }

                if (string.IsNullOrEmpty(dirFolder))
                {
                    return;
                }
            }

            Process.Start("explorer.exe", dirFolder);
        }

        private void MoreTracksExecute()
        {
            // Does not set the scheduling flag, so the search only adds tracks and does not start
            // downloads.
            FindAllTracks();
        }

        private void FindAllTracks()
        {
            // Returns without searching when the info is already downloaded or no info search
            // controller exists, so a completed search is never repeated.
            if (IsTracksInfoDownloaded || (null == _applicationContext.SearchContext.InfoSearchController))
            {
                return;
            }

            IsTracksInfoDownloading = true;
            // Select is lazy, so the request enumerates Tracks only when it is read and sees the
            // collection as it is at that time.
            IEnumerable<ITrack> allTracks = Tracks.Select(t => t.Track.NativeTrack);
            AlbumSearchRequest albumSearchRequest = new AlbumSearchRequest
            {
                Album = AlbumName,
                Artist = ArtistName,
                Tracks = allTracks
            };
            albumSearchRequest.Cancelled += OnAlbumSearchRequestCancelled;
            albumSearchRequest.Dequeued += OnAlbumSearchRequestDequeued;
            albumSearchRequest.Completed += OnAlbumSearchRequestCompleted;
            albumSearchRequest.ErrorOccurred += OnAlbumSearchRequestErrorOccurred;
            _applicationContext.SearchContext.InfoSearchController.Enqueue(albumSearchRequest, false);
        }

        /// <summary>
        /// Every terminal callback calls this, so the view model stops receiving events from a
        /// finished request.
        /// </summary>
        private void UnsubscribeFromAlbumSearchRequest(SearchRequest albumSearchRequest)
        {
            albumSearchRequest.Cancelled -= OnAlbumSearchRequestCancelled;
            albumSearchRequest.Dequeued -= OnAlbumSearchRequestDequeued;
            albumSearchRequest.Completed -= OnAlbumSearchRequestCompleted;
            albumSearchRequest.ErrorOccurred -= OnAlbumSearchRequestErrorOccurred;
        }

        private void FillTracks()
        {
            foreach (Track track in _album.Tracks)
                AddTrack(track);
        }

        /// <summary>
        /// Undoes everything AddTrack did: the relevant count, both subscriptions and the
        /// collection entry.
        /// </summary>
        private void RemoveTrack(Track track)
        {
            TrackViewModel trackViewModel = Tracks.FirstOrDefault(t => t.Track == track);
            if (trackViewModel != null)
            {
                if (track.IsRelevant)
                {
                    RelevantTracksCount--;
                }
                track.PropertyChanged -= OnTrackPropertyChanged;
                trackViewModel.TrackDownloadViewModel.PropertyChanged -= OnTrackDownloadViewModelPropertyChanged;
                Tracks.SyncRemove(UiThreadDispatcher, trackViewModel);
            }
        }

        private void AddTrack(Track track)
        {
            track.PropertyChanged += OnTrackPropertyChanged;
            var trackViewModel = new TrackViewModel(_applicationContext, track, ArtistName, AlbumModel,_historyViewModel,_analyticsSender);
		
			trackViewModel.WordsToHighlight = WordsToHighlight;
            trackViewModel.TrackDownloadViewModel.PropertyChanged += OnTrackDownloadViewModelPropertyChanged;
            // Relevant tracks are placed by their order among relevant album tracks, and other
            // tracks by their position in the whole album. For example, with album tracks [A
            // relevant, B, C relevant], C goes to index 1.
            int index = track.IsRelevant
                ? _album.Tracks.Where(t => t.IsRelevant).TakeWhile(t => t != track).Count()
                : _album.Tracks.TakeWhile(t => t != track).Count();
            Tracks.SyncInsert(UiThreadDispatcher, index, trackViewModel);
            if (track.IsRelevant)
            {
                RelevantTracksCount++;
            }

            // Tracks arriving after the album download started join it immediately.
            if (_isDownloadStarted)
            {
                StartDownloadTrack(trackViewModel);
            }
        }

        private void Update()
        {
            lock (_updateLock)
            {
                UpdateCounters();
                UpdateStatus();
                UpdateCanAcceptCommands();
            }
        }

        private void UpdateCanAcceptCommands()
        {
            // Commands are accepted only when no start, pause or cancel transition is in progress.
            CanAcceptCommands = !_isCancellation && !_isPausing && !_isStarting;
        }

        private void UpdateStatus()
        {
            IsDownloading = _activeDownloadsCount > 0;
            // Downloaded means nothing remains pending and at least one track finished. Failed and
            // unavailable tracks count as neither.
            IsDownloaded = _totalToDownload == 0 && DownloadedCount > 0;
            SendFinishedEventIfAlbumDownloaded(IsDownloaded,IsDownloading);
            // IsDownloadingAlbum, once cleared, stays false until DownloadExecute sets it again.
            IsDownloadingAlbum = IsDownloadingAlbum && _activeDownloadsCount + _totalToDownload > 0;
            if (_isStarting)
            {
                _isStarting = !IsDownloading;
                if (IsPaused && !_isStarting)
                {
                    IsPaused = false;
                }
            }
            if (_isCancellation)
            {
                // The cancellation ends only when no track is active any more.
                _isCancellation = IsDownloading;
            }
            if (_isPausing)
            {
                Func<TrackViewModel, bool> filterFunc = t => !t.TrackDownloadViewModel.IsContentUnavailable
                    && !t.TrackDownloadViewModel.IsFinished && !t.TrackDownloadViewModel.IsFinishedWithError;
                // All returns true for an empty sequence, so pausing ends immediately when no
                // track is pending.
                bool pausingFinished = Tracks.Where(filterFunc)
                    .All(t => t.TrackDownloadViewModel.IsPaused);
                if (pausingFinished)
                {
                    _isPausing = false;
                    IsPaused = true;
                }
            }
        }

        private void SendFinishedEventIfAlbumDownloaded(bool isDownloaded, bool isDownloading)
        {
            if (isDownloaded && !isDownloading && _downloadingWasStarted)
            {
                _analyticsSender.SendEventFinishedDownloadingAll(_album.ArtistName, _album.Name);
                _downloadingWasStarted = false;
            }
        }

        /// <summary>
        /// Progress is averaged over finished and pending tracks. Finished tracks count 100, active
        /// tracks count their Progress, and pending inactive tracks count 0. For example, one
        /// finished track, one at 40, one not started and one failed give 140 / 3, truncated to 46.
        /// </summary>
        private void UpdateCounters()
        {
            int downloadsCount = 0;
            int downloadedCount = 0;
            double totalSize = 0;
            double totalProgress = 0;
            // These fields are reset here and read by UpdateStatus, which runs after this method
            // inside the same lock.
            _totalToDownload = 0;
            _activeDownloadsCount = 0;
            foreach (TrackViewModel trackViewModel in Tracks)
            {
                TrackDownloadViewModel trackDownloadViewModel = trackViewModel.TrackDownloadViewModel;
                if (trackDownloadViewModel.IsFinished)
                {
                    downloadedCount++;
                    downloadsCount++;
                    totalProgress += 100;
                }
                else if (!trackDownloadViewModel.IsFinishedWithError && !trackDownloadViewModel.IsContentUnavailable)
                {
                    totalSize += trackDownloadViewModel.FileSize;
                    _totalToDownload++;
                    downloadsCount++;
                    if (_isDownloadStarted || _isCancellation)
                    {
                        if (trackDownloadViewModel.IsDownloading
                            || trackDownloadViewModel.IsQueued
                            || trackDownloadViewModel.IsPaused
                            || trackDownloadViewModel.IsSearching)
                        {
                            _activeDownloadsCount++;
                            totalProgress += trackDownloadViewModel.Progress;
                        }
                    }
                }
            }
            DownloadsCount = downloadsCount;
            DownloadedCount = downloadedCount;
            TotalFilesSize = totalSize;
            if (downloadsCount > 0)
            {
                DownloadProgress = (int)(totalProgress / downloadsCount);
            }
            else
            {
                DownloadProgress = 0;
            }
        }

        private void StartDownloadTrack(TrackViewModel trackViewModel)
        {
            TrackDownloadViewModel dlist = trackViewModel.TrackDownloadViewModel;
            // An active track is left running and its result is copied when it finishes. A
            // finished track is copied now. Any other track is started into the album folder.
            if (dlist.IsDownloading || dlist.IsSearching || dlist.IsQueued)
            {
                _tracksToCopy.Add(trackViewModel);
            }
            else if (dlist.IsFinished)
            {
                dlist.CopyResultToFolder(_folderToSave);
            }
            else
            {
                dlist.TryStartDownloading(_folderToSave);
            }

            Update();
        }

        private void CheckIfAllTracksFailed()
        {
            // Only a folder that was chosen and still exists is considered for deletion.
            if (string.IsNullOrEmpty(_folderToSave) || !Directory.Exists(_folderToSave))
            {
                return;
            }

            // An album with no tracks also satisfies this condition, since both counts are zero.
            if (Tracks.Count(t => t.TrackDownloadViewModel.IsContentUnavailable || t.TrackDownloadViewModel.IsFinishedWithError) == Tracks.Count)
            {
                try
                {
                    // Directory.Delete without the recursive option removes only an empty folder.
                    // Any exception, such as for a non-empty folder, is ignored.
                    Directory.Delete(_folderToSave);
                }
                catch
                {
                }
            }
        }

        private void OnDownloadStateControllerCancelAll()
        {
            CancelExecute();
        }

        private void DownloadCover()
        {
            if (string.IsNullOrEmpty(_folderToSave))
            {
                return;
            }
            // The cover is fetched only when the album folder has no cover.jpg yet, so repeated
            // calls do not download it again.
            string fileName = Path.Combine(_folderToSave, "cover.jpg");
            if (!File.Exists(fileName))
            {
                _applicationContext.DownloadContext.AlbumCoverDownloader.DownloadAlbumCoverAsync(_album, fileName);
            }
        }

        private void SearchArtistAlbumsExecute()
        {
            if (ArtistTopAlbumsRequested!=null)
            {
                // The event is raised with null event args. Listeners must not rely on the args.
                ArtistTopAlbumsRequested(this,null);
            }
        }
    }
}
