/*
 * Builds the main window's view model. The constructor loads web settings through a content
 * determinator fed by a remote retriever, a local retriever and a validator. It sizes the window
 * from the screen height, wires the advertising pages and the online-installer updater, and
 * creates the child view models for playback, history, search, navigation, downloads, settings and
 * genres. Changes from the search view model, its current result's album collection, the genres
 * view model and the history track collection become bindable flags. Genre clicks turn into
 * searches. The registry settings, update detector and updater factory are created once and shared
 * by the update page and by the update window that WindowIsLoaded shows at idle priority.
 */
using System;
using System.Collections.Specialized;
using System.Windows.Input;
using System.Windows.Threading;
using Common.Advertising;
using Common.Advertising.Pages.ViewModel;
using Common.Advertising.ViewModel;
using Common.DravotoUpdateWindow;
using Common.Models;
using Common.Interfaces;
using Common.Services;
using Common.Services.ContentProcessing;
using SolraVio.Downloader.SCollector.GoogleAnalytics;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Search;
using SolraVio.Downloader.UI.Views;
using SolraVio.Downloader.UI.Settings;
using SolraVio.Downloader.UI.Tools;
using GAnalytics.Common;
using GAnalytics.GAnalytics;
using GAnalytics.Parameters;

using Application = System.Windows.Application;

namespace SolraVio.Downloader.UI.ViewModels
{
    /// <summary>
    /// The base class receives the main dispatcher from the application context. The bool and
    /// view-model setters below compare first and raise PropertyChanged only on a real change, so
    /// repeated assignments from the event handlers raise no extra notifications.
    /// </summary>
    internal class MainViewModel : UiSyncedViewModel
    {
        #region Constants
        /// <summary>
        /// Height used whenever the screen is taller than 670; CalculateWindowHeight returns it as
        /// the starting minimum height.
        /// </summary>
        public const double DefaultWindowHeight = 630;

        /// <summary>
        /// Tracking id for the collector created in the constructor; the update window gets its own
        /// collector with the id below, created in WindowIsLoaded.
        /// </summary>
        private const string GAnalyticsMainPageTid = "<ga-tracking-id-main>";
        private const string GAnalyticsUpdateWindowTid = "<ga-tracking-id-update>";

        /// <summary>
        /// Address the RemoteContentRetriever reads the web settings from; the local retriever in
        /// the constructor is the other content source.
        /// </summary>
        private const string _webSettingsUrl = "https://settings.vendor.example/settings/product_settings.json";
        #endregion

        #region Data
        private readonly IUserSettings _userSettings;
        /// <summary>
        /// Set only through the SearchResultViewModel property; the result tracked from the search
        /// view model is held in _currentSearchResultViewModel instead.
        /// </summary>
        private SearchResultViewModel _searchResultViewModel;
        private readonly DownloadsViewModel _downloadsViewModel;
        private SearchViewModel _webSearchViewModel;
        private NavigationBarViewModel _navigationBarViewModel;
        private readonly SettingsViewModel _settingsViewModel;
        private readonly GenresViewModel _genresViewModel;
        private readonly PlaybackViewModel _playbackViewModel;
        /// <summary>
        /// Created once in the constructor and reused by the update window built in WindowIsLoaded,
        /// so both read and write the same registry settings.
        /// </summary>
        private readonly RegistrySettings _updateSettings;
        private readonly NotificationAfterInstallationDetector _updateDetector;
        /// <summary>
        /// Kept as a field because CreateInstance is called in two places: once for the update page
        /// in the constructor and once for each update window.
        /// </summary>
        private readonly OnlineInstallerUpdaterFactory _onlineInstallerUpdaterFactory;
        private DelegateCommand _switchToSettingsCommand;
        private DelegateCommand _windowLoadedCommand;
        private DelegateCommand _exitCommand;
        /// <summary>
        /// The result view model whose Albums collection has OnAlbumsCollectionChanged attached;
        /// kept so the handler can be detached when the search view model replaces it.
        /// </summary>
        private SearchResultViewModel _currentSearchResultViewModel;
        private MainView _mainView;
        private readonly Common.ApplicationSettings _applicationSettings;
        #endregion
        #region Private data

        private bool _hasSearchResult;
        private bool _isSearchRequestNotNull;
        private bool _hasAnyDownloads;
        private bool _wasSearch;
        private readonly AdvertisingMainPageViewModel _advertisingMainPageViewModel;
        /// <summary>
        /// Filled once from the determined content; WindowIsLoaded reads its Start_Product_Update
        /// entry.
        /// </summary>
        private IWebSettings _webSettings;
        #endregion

        /// <summary>
        /// Initializes a new instance of MainViewModel.
        /// </summary>
        public MainViewModel(MainView mainView, IApplicationContext applicationContext,
            double screenHeight, IBoomAnalyticsSender analyticsSender
            , Common.Advertising.IUpdateStatisticsSender updateStatisticsSender, Common.ApplicationSettings applicationSettings)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {

            var remoteContentRetriver = new RemoteContentRetriever(_webSettingsUrl);
            var localContentRetriver = new LocalContentRetriever("Common.Resources.DefaultSettings.default_update_settings.json");
            var webSettingsValidator = new WebSettingsValidator();

            var contentDeterminator = new ContentDeterminator(remoteContentRetriver, localContentRetriver, webSettingsValidator);
            // GetContent is called synchronously here, so the web settings exist before any
            // command or the loaded handler can run.
            var content = contentDeterminator.GetContent();
            _webSettings = new WebSettings(content);

            // Min and current height start equal: a screen height of 900 gives 630, and a screen
            // height of 600 gives 560.
            WindowMinHeight = CalculateWindowHeight(screenHeight);
            WindowHeight = WindowMinHeight;
            _mainView = mainView;

            _applicationSettings = applicationSettings;
            // Each construction uses a fresh GUID as the client id; CheckIsStatisticsInstalled is
            // handed over as a delegate, so the collector reads the flag whenever it calls it
            // rather than a value fixed here.
            AnalyticsCollectorBase analyticsCollector = GAnalytics.GAnalytics.GAnalyticsAsyncCollector.Create(GAnalyticsMainPageTid, Guid.NewGuid().ToString(), CheckIsStatisticsInstalled, null, null);
            var updatePage = new UpdatePageBoom(updateStatisticsSender, _applicationSettings, analyticsCollector);
            // The update page's button and the update window update alike, through the online
            // installer; the same registry settings instance is shared by the detector, the update
            // window's model and its view model.
            _updateSettings = new RegistrySettings("DravotoYouTubeToMP3Boom");
            _updateDetector = new NotificationAfterInstallationDetector(_updateSettings);
            // The runner gets a language resolved from the current culture, and the shutdown
            // object is built from Application.Current.
            _onlineInstallerUpdaterFactory = new OnlineInstallerUpdaterFactory(
                _updateDetector,
                new OnlineInstallerRunner(LanguageMapper.ResolveLanguage(System.Globalization.CultureInfo.CurrentCulture)),
                new QuickFYBShutdown(Application.Current));
            // First of the updater instances; each update window creates its own in
            // WindowIsLoaded.
            updatePage.Updater = _onlineInstallerUpdaterFactory.CreateInstance();
            _advertisingMainPageViewModel = new AdvertisingMainPageViewModel(new IAdvertisingPage[]{updatePage, new SocialButtonsViewModel(analyticsSender)});
            // Each UpdateAdvertising event calls Show again, so the advertising view model
            // redisplays whenever it signals a change.
            _advertisingMainPageViewModel.UpdateAdvertising += (sender, args) => _advertisingMainPageViewModel.Show();
            _advertisingMainPageViewModel.Show();
            // The update check starts only after the page is wired into the advertising view model
            // and shown.
            updatePage.StartUpdateCheck();


            // The player volume is set from the saved level before PlaybackViewModel exists; its
            // constructor assigns the same level again through its Volume setter.
            applicationContext.PlaybackContext.Player.Volume = applicationContext.GlobalContext.UserSettings.VolumeLevel;
            _playbackViewModel = new PlaybackViewModel(applicationContext);

            var historyViewModel = new HistoryViewModel(applicationContext, analyticsSender);

            _webSearchViewModel = new SearchViewModel(applicationContext, applicationContext.SearchContext, historyViewModel, analyticsSender, false);
            // WasSearch only becomes true here; nothing in this class resets it.
            _webSearchViewModel.Searched += (sender, args) => WasSearch = true;
            _navigationBarViewModel = new NavigationBarViewModel(
                applicationContext, _webSearchViewModel, historyViewModel);

            // Property changes on the search view model drive HasSearchResult and
            // IsSearchRequestNotNull; the initial result's albums are watched at once, before any
            // search replaces the result view model.
            _webSearchViewModel.PropertyChanged += OnSearchViewModelPropertyChanged;
            _currentSearchResultViewModel = _webSearchViewModel.SearchResultViewModel;
            _currentSearchResultViewModel.Albums.CollectionChanged += OnAlbumsCollectionChanged;

            _downloadsViewModel = new DownloadsViewModel(applicationContext);
            _settingsViewModel = new SettingsViewModel(applicationContext);
            _genresViewModel = new GenresViewModel(applicationContext);
            _genresViewModel.PropertyChanged += OnGenresViewModelPropertyChanged;
            _userSettings = applicationContext.GlobalContext.UserSettings;
            // New history tracks update HasAnyDownloadsCompleted. HasAnyDownloads itself is set
            // only by the check below, from the history count at construction.
            applicationContext.HistoryContext.HistoryStorage.Tracks.CollectionChanged += OnTracksCollectionChanged;
            if (applicationContext.HistoryContext.HistoryStorage.Tracks.Count != 0)
                HasAnyDownloads = true;
        }

        
        #region Public properties

        /// <summary>
        /// Gets a value indicating whether at least one search was performed.
        /// </summary>
        public bool WasSearch
        {
            get { return _wasSearch; }
            set
            {
                if (_wasSearch == value)
                    return;

                _wasSearch = value;
                NotifyPropertyChanged("WasSearch");
            }
        }

        /// <summary>
        /// Determines whether at least one download has been performed.
        /// </summary>
        public bool HasAnyDownloadsCompleted
        {
            // Read straight from the user settings with no backing field;
            // OnTracksCollectionChanged writes the setting and raises this notification by hand.
            get { return _userSettings.HasAnyDownloadsCompleted; }
        }

        /// <summary>
        /// Gets or sets an instance of web search view model.
        /// </summary>
        public SearchViewModel WebSearchViewModel
        {
            get { return _webSearchViewModel; }
            set
            {
                // Reference equality, so assigning the same instance raises no notification.
                if (ReferenceEquals(value, _webSearchViewModel))
                    return;

                _webSearchViewModel = value;
                NotifyPropertyChanged("WebSearchViewModel");
            }
        }

        /// <summary>
        /// Gets or sets an instance of navigation bar view model.
        /// </summary>
        public NavigationBarViewModel NavigationBarViewModel
        {
            get { return _navigationBarViewModel; }
            set
            {
                if (ReferenceEquals(value, _navigationBarViewModel))
                    return;

                _navigationBarViewModel = value;
                NotifyPropertyChanged("NavigationBarViewModel");
            }
        }

        /// <summary>
        /// Gets or sets an instance of search result view model.
        /// </summary>
        public SearchResultViewModel SearchResultViewModel
        {
            get { return _searchResultViewModel; }
            set
            {
                if (ReferenceEquals(value, _searchResultViewModel))
                    return;

                _searchResultViewModel = value;
                NotifyPropertyChanged("SearchResultViewModel");
            }
        }

        /// <summary>
        /// Gets an instance of genres view model.
        /// </summary>
        public GenresViewModel GenresViewModel
        {
            get { return _genresViewModel; }
        }

        /// <summary>
        /// Gets an instance of the player bar view model.
        /// </summary>
        public PlaybackViewModel PlaybackViewModel
        {
            get { return _playbackViewModel; }
        }

        /// <summary>
        /// Gets an instance of settings view model.
        /// </summary>
        public SettingsViewModel SettingsViewModel
        {
            get { return _settingsViewModel; }
        }

        /// <summary>
        /// Gets an instance of main page downloads view model.
        /// </summary>
        public DownloadsViewModel DownloadsViewModel
        {
            get { return _downloadsViewModel; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the search result is not empty.
        /// </summary>
        public bool HasSearchResult
        {
            get { return _hasSearchResult; }
            set
            {
                if (_hasSearchResult == value)
                    return;

                _hasSearchResult = value;
                NotifyPropertyChanged("HasSearchResult");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the search request is not null.
        /// </summary>
        public bool IsSearchRequestNotNull
        {
            get { return _isSearchRequestNotNull; }
            set
            {
                if (_isSearchRequestNotNull == value)
                    return;

                _isSearchRequestNotNull = value;
                NotifyPropertyChanged("IsSearchRequestNotNull");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether any downloads has been made.
        /// </summary>
        public bool HasAnyDownloads
        {
            get { return _hasAnyDownloads; }
            set
            {
                if (_hasAnyDownloads == value)
                    return;

                _hasAnyDownloads = value;
                NotifyPropertyChanged("HasAnyDownloads");
            }
        }
        
        /// <summary>
        /// Gets a value indicating the window min height.
        /// </summary>
        public double WindowMinHeight { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating the window height.
        /// </summary>
        public double WindowHeight { get; set; }

        /// <summary>
        /// Gets a value indicating the switch to settings command.
        /// </summary>
        public ICommand SwitchToSettingsCommand
        {
            get
            {
                // Created on first access and cached, so bindings always get the same command
                // instance.
                if (_switchToSettingsCommand == null)
                    _switchToSettingsCommand = new DelegateCommand(SwitchToSettingsCommandExecute);

                return _switchToSettingsCommand;
            }
        }

        /// <summary>
        /// Exposes the advertising view model built in the constructor with the update page and the
        /// social buttons page.
        /// </summary>
        public AdvertisingMainPageViewModel AdvertisingMainPageViewModel
        {
            get { return _advertisingMainPageViewModel; }
        }

        /// <summary>
        /// Gets the command executed when window is loaded.
        /// </summary>
        public ICommand WindowLoadedCommand
        {
            get
            {
                if (_windowLoadedCommand == null)
                    _windowLoadedCommand = new DelegateCommand(WindowIsLoaded);

                return _windowLoadedCommand;
            }
        }

        /// <summary>
        /// Gets a value indicating the exit command.
        /// </summary>
        public ICommand ExitCommand
        {
            get
            {
                if (_exitCommand == null)
                    _exitCommand = new DelegateCommand(ExitExecute);

                return _exitCommand;
            }
        }
        #endregion

        #region Private methods

        private double CalculateWindowHeight(double screenHeight)
        {
            // Screens taller than 670 get the fixed 630; otherwise 40 is subtracted, so 670 itself
            // gives 630 and 500 gives 460.
            return screenHeight > 670 ? DefaultWindowHeight : screenHeight - 40;
        }

        /// <summary>
        /// Turns genre selections into searches. Only ArtistName and TagName changes react; any
        /// other property, or a sender that is not a GenresViewModel, is ignored.
        /// </summary>
        private void OnGenresViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var genreViewModel = sender as GenresViewModel;

            if (genreViewModel == null)
                return;

            if (e.PropertyName == "ArtistName")
            {
                // SearchText is set first because the statistics info below reads it back from the
                // search view model.
                _webSearchViewModel.SearchText = genreViewModel.ArtistName;
                _webSearchViewModel.SearchCommand.Execute(new SearchStatisticsInfo(StartedBy.ArtistNameClick, _webSearchViewModel.SearchText, ItWas.Suggestion, true));
                return;
            }

            if (e.PropertyName == "TagName")
            {
                // Tags are searched with a leading hash, so a tag named rock becomes the search
                // text #rock.
                _webSearchViewModel.SearchText = "#" + genreViewModel.TagName;
                _webSearchViewModel.SearchCommand.Execute(new SearchStatisticsInfo(StartedBy.TagNameClick, _webSearchViewModel.SearchText, ItWas.UserString, true));
            }
        }

        private void OnTracksCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Returns only for non-Add actions once the flag is already set. An Add always writes
            // true and notifies, even when it was already true; a Remove or Reset still marks
            // downloads completed while the flag is false.
            if (e.Action != NotifyCollectionChangedAction.Add && _userSettings.HasAnyDownloadsCompleted)
                return;

            _userSettings.HasAnyDownloadsCompleted = true;
            NotifyPropertyChanged("HasAnyDownloadsCompleted");
        }

        private void OnAlbumsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var albumViewModels = sender as System.Collections.ObjectModel.ObservableCollection<AlbumViewModel>;

            // Any album count above zero sets HasSearchResult; an emptied collection clears it.
            if (albumViewModels != null)
                HasSearchResult = albumViewModels.Count == 0 ? false : true;
        }

        /// <summary>
        /// SearchResultViewModel changes move the album subscription; IsSearching changes only
        /// recompute IsSearchRequestNotNull.
        /// </summary>
        private void OnSearchViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SearchResultViewModel")
            {
                var searchViewModel = sender as SearchViewModel;

                // Only a different instance is handled: detach from the old albums, attach to the
                // new, then recompute both flags from the new result.
                if (_currentSearchResultViewModel != searchViewModel.SearchResultViewModel)
                {
                    _currentSearchResultViewModel.Albums.CollectionChanged -= OnAlbumsCollectionChanged;
                    _currentSearchResultViewModel = searchViewModel.SearchResultViewModel;
                    _currentSearchResultViewModel.Albums.CollectionChanged += OnAlbumsCollectionChanged;

                    HasSearchResult = _currentSearchResultViewModel.Albums.Count == 0 ? false : true;

                    // A request counts as present only when searching has finished and the text is
                    // not empty; while searching the flag is false.
                    if (!searchViewModel.IsSearching && !String.IsNullOrEmpty(searchViewModel.SearchText))
                        IsSearchRequestNotNull = true;
                    else
                        IsSearchRequestNotNull = false;
                }
            }
            else if (e.PropertyName == "IsSearching")
            {
                var searchViewModel = sender as SearchViewModel;

                if (searchViewModel != null && !searchViewModel.IsSearching && !String.IsNullOrEmpty(searchViewModel.SearchText))
                    IsSearchRequestNotNull = true;
                else
                    IsSearchRequestNotNull = false;
            }
        }

        /// <summary>
        /// Each execution opens another non-modal window bound to the same SettingsViewModel
        /// instance.
        /// </summary>
        private void SwitchToSettingsCommandExecute()
        {
            var saveSettingsView = new SaveSettingsView
            {
                MinWidth = 700,
                MinHeight = 350,
                DataContext = _settingsViewModel,
                ShowActivated = true
            };
            saveSettingsView.Show();
        }

        private void ExitExecute()
        {
            // Settings are written to the registry before Shutdown ends the application.
            _applicationSettings.SaveToRegistry();
            Application.Current.Shutdown();
        }
        private void WindowIsLoaded()
        {
            // Dispatcher.CurrentDispatcher is the dispatcher of the thread running the command;
            // queuing at ApplicationIdle defers building the update window until that dispatcher
            // has no higher-priority work pending.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>{
             // A separate collector with its own tracking id and a new GUID; the lambda reads
             // IsStatisticsInstalled each time it is called.
             AnalyticsCollectorBase updateAnalyticsCollector = GAnalytics.GAnalytics.GAnalyticsAsyncCollector.Create(
                 GAnalyticsUpdateWindowTid, Guid.NewGuid().ToString(),
                 () => _applicationSettings.IsStatisticsInstalled, null, null);
             
             // The indexer lookup expects a Start_Product_Update entry in the web settings; the
             // model gets a fresh updater from the factory but shares the registry settings and
             // detector with the constructor's update page.
             var updateWindowModel =
                 new UpdateWindowModel(
                     _webSettings.Settings["Start_Product_Update"], _updateSettings, new CurrentTimeProvider(),
                     _onlineInstallerUpdaterFactory.CreateInstance(),
                     _updateDetector,
                            _applicationSettings,
                            updateAnalyticsCollector);

             var updateWindowViewModel = new UpdateWindowViewModel(_updateSettings,
                                    updateWindowModel, new CurrentTimeProvider());
             var updateWindowPresenter = new UpdateWindowPresenter(updateWindowViewModel);
             // Clicking the update button closes the window through its presenter.
             updateWindowViewModel.UpdateButtonClicked += (s,args) => {
                 updateWindowPresenter.Close();
             };
             updateWindowPresenter.Show(_mainView);
        }));
        }
        /// <summary>
        /// Passed as a delegate to the main page collector in the constructor.
        /// </summary>
        private bool CheckIsStatisticsInstalled()
        {
            return _applicationSettings.IsStatisticsInstalled;
        }
        

        #endregion
    }
}
