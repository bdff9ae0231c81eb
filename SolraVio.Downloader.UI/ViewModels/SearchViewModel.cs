/*
 * Drives a search panel. SearchCommand turns SearchText into one search request on the search
 * context's InfoSearchController, and a new SearchResult and SearchResultViewModel receive its
 * results. The player's playlist iterator is pointed at that result. Only one general request and
 * one continue request are tracked at a time; their Completed, Cancelled, Dequeued and
 * ErrorOccurred events detach handlers and clear the fields. A completed request may chain
 * continue requests while the result view model asks for more. Queries are recorded in
 * SearchQueryHistory so the Previous and Next commands can restore and rerun them without adding
 * entries. When constructed for history search, an empty query is served by the history context's
 * DirectHistorySearchController, and suggestions and continued searching are turned off.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Windows.Threading;
using SolraVio.Downloader.Logic;
using SolraVio.Downloader.Logic.Enums;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Playback;
using SolraVio.Downloader.Logic.Playback.Base;
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.Logic.Search.Requests;
using SolraVio.Downloader.Logic.Suggestions.Base;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.SCollector.GoogleAnalytics;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Search;
using SolraVio.Downloader.UI.Tools;
using SolraVio.Downloader.YoutubeContentSearcher.InfoSearcher;
using SolraVio.Miscellaneous.Tools;
using NLog;

#endregion

namespace SolraVio.Downloader.UI.ViewModels
{
	public class SearchViewModel : UiSyncedViewModel
    {
		#region Fields

        private static Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Taken only in FinalizeGeneralSearchRequest, around detaching and clearing
		/// _generalSearchRequest; no other access to these fields is locked.
		/// </summary>
		private readonly object _thisLock = new object();

        /// <summary>
        /// Back and forward list of queries. StartSearch appends to it, ClearSearch appends a blank
        /// entry, and the Previous and Next commands read from it.
        /// </summary>
        private SearchQueryHistory _searchQueryHistory;
        private DelegateCommand _previousSearchCommand;
        private DelegateCommand _nextSearchCommand;
        private DelegateCommand _clearAllChunksCommand;
        private DelegateCommand<SearchStatisticsInfo> _searchCommand;
        private DelegateCommand<string> _suggestCommand;
        private string _searchText;
        /// <summary>
        /// Text seen by the previous CheckIfSearchTheSame call, stored untrimmed and compared
        /// against the trimmed current text.
        /// </summary>
        private string _previousSearchText;
        /// <summary>
        /// Time of the last StartSearch call that passed the one-second throttle.
        /// </summary>
        private DateTime _previousSearchTime;
        private SearchResultViewModel _searchResultViewModel;

        private ObservableCollection<string> _suggestionsToHighlight;
        /// <summary>
        /// One instance for the view model's lifetime. GenerateTextHighlights refills it in place,
        /// and it is passed to each SearchResultViewModel built in StartSearch.
        /// </summary>
        private ObservableCollection<string> _wordsToHighlight;

        private readonly IApplicationContext _applicationContext;
        private readonly IHistoryViewModel _historyViewModel;
        private readonly IBoomAnalyticsSender _analyticsSender;
        private ISearchContext _searchContext;
        private bool _hasPreviousSearch;
        private bool _hasNextSearch;
        private bool _isSearching;
        /// <summary>
        /// Set once in the constructor. It switches empty-query handling to the history controller
        /// and turns off suggestions and continue requests.
        /// </summary>
        private bool _isHistorySearch;
        private bool _isActive;
        private bool _isNetworkDiagnosticsRun;
        /// <summary>
        /// Non-null only while a continue request is queued or running; TryContinueSearch issues no
        /// new one while it is set.
        /// </summary>
        private ContinueSearchRequest _continueSearchRequest;
        private SearchResult _searchResult;
        /// <summary>
        /// The request currently driving IsSearching; FinalizeGeneralSearchRequest ignores events
        /// from any other request.
        /// </summary>
        private GeneralSearchRequest _generalSearchRequest;
        private DirectHistorySearchController _directHistorySearchController;
        /// <summary>
        /// Artist suggestion of the current query, or null. When set, StartSearch and
        /// TryContinueSearch pick the top-artist request types, and the history stores it as an
        /// Artist.
        /// </summary>
        private string _suggestionString;
	    #endregion

		#region Construction

		/// <summary>
		/// The base receives the main dispatcher from the global context. searchContext must be
		/// non-null; historyViewModel and analyticsSender are stored and used as given.
		/// </summary>
		public SearchViewModel(IApplicationContext applicationContext, 
			ISearchContext searchContext, 
			IHistoryViewModel historyViewModel,
            IBoomAnalyticsSender analyticsSender,
            bool isHistorySearch = false)
			: base(applicationContext.GlobalContext.MainDispatcher)
		{
			if (applicationContext == null)
			{
				throw new ArgumentNullException("applicationContext");
			}

			_applicationContext = applicationContext;
		    _historyViewModel = historyViewModel;

            _analyticsSender = analyticsSender;

			if (searchContext == null)
			{
				throw new ArgumentNullException("searchContext");
			}

			// Assigned through the property so that its setter subscribes to the controller's
			// ErrorOccurred.
			SearchContext = searchContext;

	        _directHistorySearchController = _applicationContext.HistoryContext.DirectHistorySearchController;

		    _searchQueryHistory = new SearchQueryHistory();
		    SubSearchChunks = new ObservableCollection
		        <ChunkInfo>();

            _isHistorySearch = isHistorySearch;

            // Only the non-history panel mirrors suggestions into SuggestionViewModels.
            if (!_isHistorySearch)
            {
                SearchContext.Suggestor.Suggestions.CollectionChanged += OnSuggestionsCollectionChanged;
            }

			SuggestionViewModels = new ObservableCollection<SuggestionViewModel>();

            if (!_isHistorySearch)
            {
                // The non-history panel starts with an empty result view model that has no
                // highlight words. The history panel keeps SearchResultViewModel null until
                // StartSearch or ClearSearch creates one.
                SearchResultViewModel = new SearchResultViewModel(_applicationContext, new SearchResult(), null, _historyViewModel, _analyticsSender, _isHistorySearch);
            }

            // On the application-closing message, StopSearchController calls CancellAll on the
            // download context's ContentLoadController.
            Mediator<ApplicationGlobalMessage>.Instance.Register(StopSearchController, ApplicationGlobalMessage.ApplicationClosing);
            _wordsToHighlight = new ObservableCollection<string>();
		    // MinValue lets the first StartSearch call pass the one-second throttle.
		    _previousSearchTime = DateTime.MinValue;
		}

        
        #endregion

        #region Events

        /// <summary>
        /// Raised by SearchExecute before the throttle check, so it fires even for searches that
        /// StartSearch then drops.
        /// </summary>
        public event EventHandler Searched;
        
        #endregion

        #region Public Properties
        public ObservableCollection<SuggestionViewModel> SuggestionViewModels
		{
            get; private set;
		}

        public bool IsSearching
		{
			get
			{
				return _isSearching;
			}

            private set
			{
				if (_isSearching == value)
				{
					return;
				}
				_isSearching = value;
				NotifyPropertyChanged("IsSearching");
			}
		}

	    public bool IsActive
	    {
	        get { return _isActive; }
	        set
	        {
	            if (_isActive == value)
	            {
	                return;
	            }
	            _isActive = value;
	            // Re-points the player's playlist iterator at the current result before notifying.
	            // This happens only when the panel becomes active and a result exists.
	            UpdatePlaylistIterator();

	            NotifyPropertyChanged("IsActive");
	        }
	    }

        public bool HasPreviousSearch
        {
            get
            {
                return _hasPreviousSearch;
            }

            private set
            {
                if (_hasPreviousSearch == value)
                {
                    return;
                }
                _hasPreviousSearch = value;
                NotifyPropertyChanged("HasPreviousSearch");
            }
        }

        public bool HasNextSearch
        {
            get
            {
                return _hasNextSearch;
            }

            private set
            {
                if (_hasNextSearch == value)
                {
                    return;
                }
                _hasNextSearch = value;
                NotifyPropertyChanged("HasNextSearch");
            }
        }

        private ISearchContext SearchContext
        {
            get
            {
                return _searchContext;
            }

            // Moves the ErrorOccurred subscription from the old controller to the new one. value
            // must be non-null, because its InfoSearchController is read.
            set
            {
                if (value == _searchContext)
                {
                    return;
                }

                if (_searchContext != null && _searchContext.InfoSearchController != null)
                {
                    _searchContext.InfoSearchController.ErrorOccurred -= OnInfoSearchControllerErrorOccurred;
                }
                _searchContext = value;
                if (_searchContext.InfoSearchController != null)
                {
                    _searchContext.InfoSearchController.ErrorOccurred += OnInfoSearchControllerErrorOccurred;
                }

                NotifyPropertyChanged("SearchContext");
            }
        }

        public SearchResultViewModel SearchResultViewModel
        {
            get
            {
                return _searchResultViewModel;
            }

            // Moves the PropertyChanged subscription to the new view model. This is how a change
            // to IsNeedContinueSearching reaches TryContinueSearch.
            set
            {
                if (_searchResultViewModel == value)
                {
                    return;
                }

                if (_searchResultViewModel != null)
                {
                    _searchResultViewModel.PropertyChanged -= OnSearchResultViewModelPropertyChanged;
                }
                _searchResultViewModel = value;
                if (_searchResultViewModel != null)
                {
                    _searchResultViewModel.PropertyChanged += OnSearchResultViewModelPropertyChanged;
                }

                NotifyPropertyChanged("SearchResultViewModel");
            }
        }

		public string SearchText
		{
			get
			{
				return _searchText; 
			}
			// Setting the text does not start a search; SearchCommand or the history commands do
			// that.
			set
			{
				if (_searchText == value)
				{
					return;
				}

			    _searchText = value;
				NotifyPropertyChanged("SearchText");
			}
		}

        public ObservableCollection<ChunkInfo> SubSearchChunks { get; private set; }

        #endregion

        #region Commands

        /// <summary>
        /// Created lazily. The string goes to the suggestor, whose Suggestions changes come back
        /// through OnSuggestionsCollectionChanged. In history mode the command does nothing.
        /// </summary>
        public ICommand SuggestCommand
        {
            get
            {
                if (_suggestCommand == null)
                {
                    _suggestCommand = new DelegateCommand<string>(s =>
                    {
                        if (!_isHistorySearch)
                        {
                            SearchContext.Suggestor.UpdateSuggestions(s);
                        }
                    });
                }

                return _suggestCommand;
            }
        }

        /// <summary>
        /// The argument carries who started the search and an optional artist suggestion; see
        /// SearchExecute.
        /// </summary>
        public ICommand SearchCommand
        {
            get
            {
                if (_searchCommand == null)
                {
                    _searchCommand = new DelegateCommand<SearchStatisticsInfo>(SearchExecute);
                }

                return _searchCommand;
            }
        }

		public ICommand PreviousSearchCommand
        {
            get
            {
                if (_previousSearchCommand == null)
                {
                    _previousSearchCommand = new DelegateCommand(PreviousSearchExecute);
                }

                return _previousSearchCommand;
            }
        }

        public ICommand NextSearchCommand
        {
            get
            {
                if (_nextSearchCommand == null)
                {
                    _nextSearchCommand = new DelegateCommand(NextSearchExecute);
                }

                return _nextSearchCommand;
            }
        }

        /// <summary>
        /// Clears the search and records a blank history entry.
        /// </summary>
        public ICommand ClearAllChunksCommand
        {
            get
            {
                if (_clearAllChunksCommand == null)
                {
                    _clearAllChunksCommand = new DelegateCommand(ClearAllChunksExecute);
                }

                return _clearAllChunksCommand;
            }
        }
        #endregion

		#region Private Methods

        protected virtual void OnSearched()
        {
            var handler = Searched;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// Only a change to IsNeedContinueSearching triggers anything here.
        /// </summary>
        private void OnSearchResultViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsNeedContinueSearching")
            {
                TryContinueSearch();
            }
        }

        #region Search related

        /// <summary>
        /// The search-started analytics event is also sent before StartSearch applies its throttle.
        /// The suggestion is kept for StartSearch and for later continue requests.
        /// </summary>
        private void SearchExecute(SearchStatisticsInfo searchStatisticsInfo)
        {
            OnSearched();

            _suggestionString = searchStatisticsInfo.Suggestion;
            _analyticsSender.SendEventSearchStarted(searchStatisticsInfo.SearchStartedBy, searchStatisticsInfo.GetSearchMessage());
            StartSearch();
        }

	    /// <summary>
	    /// appendToHistory is false when a query is rerun from history, so navigating does not add
	    /// entries.
	    /// </summary>
	    private void StartSearch(bool appendToHistory = true)
        {
            var now = DateTime.Now;

            // Calls within one second of the last accepted call are dropped, and the timestamp
            // moves only when a call is accepted. Example: after a call accepted at 0.0 s, a call
            // at 0.8 s returns here and a call at 1.2 s proceeds.
            if (now - _previousSearchTime < TimeSpan.FromSeconds(1))
            {
                return;
            }

            _previousSearchTime = now;

            
            // When the text repeats the previous one, a search that is still running is left
            // alone, while an idle repeat runs again. Example: previous text "Muse" and current
            // text "muse " trim to "muse" and match when case is ignored.
            if (CheckIfSearchTheSame())
            {
                if (!_isHistorySearch)
                {
                    RunNetworkDiagnostics();
                }

                if (IsSearching)
                {
                    return;
                }
            }

            // Whitespace-only text counts as empty.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                if (_isHistorySearch)
                {
                    // While the history controller is still initializing, an empty query is
                    // ignored.
                    if (_directHistorySearchController.IsInitializing)
                    {
                        return;
                    }

                    // An empty history query is served by the history controller filling a fresh
                    // result. No request is enqueued and no history entry is made.
                    SearchText = string.Empty;
                    GenerateTextHighlights(SearchText);
                    _searchResult = new SearchResult();

                    SearchResultViewModel = new SearchResultViewModel(_applicationContext, _searchResult, _wordsToHighlight, _historyViewModel, _analyticsSender, _isHistorySearch);
                    _directHistorySearchController.Initialize(_searchResult);

                    InitializePlaylistIterator(_searchResult);
                    return;
                }

                // A non-history empty query clears the results below, but it enqueues nothing and
                // records no history.
                appendToHistory = false;
                SearchText = string.Empty;
            }

            if (SearchContext.InfoSearchController == null)
            {
                return;
            }

            // The controller is reset and given the new result before any request is made, so
            // later output goes into the new result.
            SearchContext.InfoSearchController.Reset();
            GenerateTextHighlights(SearchText);
            _searchResult = new SearchResult();
            SearchContext.InfoSearchController.Initialize(_searchResult);

            // Points the player at the new result whether or not the panel is active.
            InitializePlaylistIterator(_searchResult);

            SearchResultViewModel = new SearchResultViewModel(_applicationContext, _searchResult, _wordsToHighlight, _historyViewModel, _analyticsSender, _isHistorySearch);

            // Wires up the top-albums request of each added album; see OnAlbumsCollectionChanged.
            SearchResultViewModel.Albums.CollectionChanged += OnAlbumsCollectionChanged;

            // Detaches a still-tracked earlier request and clears IsSearching before a new request
            // is built. Because _searchResult is already the new empty result, this also sends the
            // nothing-found event for the current text when an earlier request was still tracked.
            FinalizeGeneralSearchRequest(_generalSearchRequest);

            if (!string.IsNullOrEmpty(SearchText))
            {
                // A recognized video page URL takes precedence, and its request carries only the
                // video id. Otherwise a suggestion selects the top-artist request, and plain text
                // selects a general one.
                var recognizedVideoId = YoutubeVideoPageUrlRecognizer.Recognize(SearchText);

                if (!string.IsNullOrEmpty(recognizedVideoId))
                {
                    _generalSearchRequest = new YoutubeUrlSearchRequest()
                        {
                            Query = string.Empty,
                            VideoId = recognizedVideoId,
                        };
                }
                else if (string.IsNullOrEmpty(_suggestionString))
                {
                    _generalSearchRequest = new GeneralSearchRequest
                        {
                            Query = SearchText,
                        }; 
                }
                else
                {
                    _generalSearchRequest = new TopArtistTracksSearchRequest
                        {
                            Query = SearchText,
                        };
                }

                // All four outcomes go to FinalizeGeneralSearchRequest. Completed also updates
                // CanContinueSearch and may start paging.
                _generalSearchRequest.Completed += OnGeneralSearchRequestCompleted;
                _generalSearchRequest.Cancelled += OnGeneralSearchRequestCancelled;
                _generalSearchRequest.Dequeued += OnGeneralSearchRequestDequeued;
                _generalSearchRequest.ErrorOccurred += OnGeneralSearchRequestErrorOccurred;

                // Set only when a request is enqueued, and before it is, so a request that ends at
                // once still clears it. It stays true until FinalizeGeneralSearchRequest or the
                // controller error handler clears it.
                IsSearching = true;
                SearchContext.InfoSearchController.Enqueue(_generalSearchRequest, false);


                if (appendToHistory)
                {
                    // When the history reports no previous entry, a blank entry is added first.
                    // RestoreSearchQuery treats an entry with empty text as a cleared search.
                    if (!_searchQueryHistory.HasPrevious)
                    {
                        _searchQueryHistory.AppendQuery(null, null, null);
                    }

                    // The suggestion is stored as an Artist so that RestoreSearchQuery can bring
                    // back _suggestionString.
                    if (_suggestionString != null)
                    {
                        var newArtist = new Artist(new SolraVio.Miscellaneous.Interface.Artist(_suggestionString));
                        _searchQueryHistory.AppendQuery(newArtist, null, SearchText);
                    }
                    else
                    {
                        _searchQueryHistory.AppendQuery(null, null, SearchText);
                    }
                }
            }

            // Runs for every accepted call, including empty queries.
            UpdateHistorySearchButtonsState();
        }

	    /// <summary>
	    /// Only sets _isNetworkDiagnosticsRun on its first call; later calls return at once.
	    /// </summary>
	    private void RunNetworkDiagnostics()
	    {
	        if (_isNetworkDiagnosticsRun)
	        {
	            return;
	        }

	        _isNetworkDiagnosticsRun = true;
	    }

	    /// <summary>
	    /// Compares the stored untrimmed previous text with the current text trimmed of spaces,
	    /// ignoring case, then stores the current text untrimmed. A null on either side gives
	    /// false.
	    /// </summary>
	    private bool CheckIfSearchTheSame()
	    {
            var isTheSame = _previousSearchText != null && _searchText != null && _previousSearchText.Equals(_searchText.Trim(' '), StringComparison.InvariantCultureIgnoreCase);
	        _previousSearchText = _searchText;

	        return isTheSame;
	    }

        /// <summary>
        /// Clears and refills the shared list instead of replacing it, since each
        /// SearchResultViewModel built in StartSearch holds this instance.
        /// </summary>
        private void GenerateTextHighlights(string searchText)
        {
            _wordsToHighlight.Clear();
            var newWordsToHighlight = ExtractWordsToHighlight(searchText);
            foreach (string word in newWordsToHighlight)
            {
                _wordsToHighlight.Add(word);
            }
        }

        /// <summary>
        /// Only clears IsSearching and logs. The tracked request keeps its handlers until one of
        /// its own events or the next StartSearch finalizes it.
        /// </summary>
        private void OnInfoSearchControllerErrorOccurred(Exception exception)
        {
            IsSearching = false;
            _logger.Error("Exception in InfoSearchController: \"{0}\"", exception.Message);
        }
        
        /// <summary>
        /// Finalizing first clears IsSearching, which TryContinueSearch requires. CanContinueSearch
        /// is set on whichever view model is current.
        /// </summary>
        private void OnGeneralSearchRequestCompleted(SearchRequest searchRequest, bool hasMoreResults)
        {
            FinalizeGeneralSearchRequest(searchRequest);

            SearchResultViewModel.CanContinueSearch = hasMoreResults;

            TryContinueSearch();
        }

        /// <summary>
        /// Starts a continue request only when every condition holds: not history mode, the view
        /// model wants more and can continue, no general search is running, a controller exists, no
        /// continue request is pending, and at least one album is already shown. The request type
        /// follows _suggestionString, as the first request's did.
        /// </summary>
        private void TryContinueSearch()
        {
            if (!_isHistorySearch && SearchResultViewModel != null && SearchResultViewModel.IsNeedContinueSearching && SearchResultViewModel.CanContinueSearch && 
                !IsSearching && SearchContext.InfoSearchController != null && _continueSearchRequest == null && SearchResultViewModel.Albums.Count > 0)
            {
                if (string.IsNullOrEmpty(_suggestionString))
                {
                    _continueSearchRequest = new ContinueSearchRequest();
                }
                else
                {
                    _continueSearchRequest = new TopArtistTracksContinueSearchRequest();
                }

                SubscribeToContinueSearchRequest();

                // Each completed continue request calls back into this method, so paging repeats
                // while the view model keeps asking and the results report more.
                SearchContext.InfoSearchController.Enqueue(_continueSearchRequest, true);
            }
        }

        private void OnGeneralSearchRequestCancelled(SearchRequest searchRequest)
        {
            FinalizeGeneralSearchRequest(searchRequest);
        }

        private void OnGeneralSearchRequestDequeued(SearchRequest searchRequest)
        {
            FinalizeGeneralSearchRequest(searchRequest);
        }

        private void OnGeneralSearchRequestErrorOccurred(SearchRequest searchRequest, Exception exception)
        {
            FinalizeGeneralSearchRequest(searchRequest);
        }

        /// <summary>
        /// The identity check drops events from requests that StartSearch has already replaced.
        /// Passing the current field, as StartSearch does, always passes the check. A null field
        /// with a null argument reaches the lock but changes nothing.
        /// </summary>
        private void FinalizeGeneralSearchRequest(SearchRequest searchRequest)
        {
            if (_generalSearchRequest != searchRequest)
            {
                return;
            }

            lock (_thisLock)
            {
                if (_generalSearchRequest != null)
                {
                    _generalSearchRequest.Completed -= OnGeneralSearchRequestCompleted;
                    _generalSearchRequest.Cancelled -= OnGeneralSearchRequestCancelled;
                    _generalSearchRequest.Dequeued -= OnGeneralSearchRequestDequeued;
                    _generalSearchRequest.ErrorOccurred -= OnGeneralSearchRequestErrorOccurred;
                    IsSearching = false;
                    _generalSearchRequest = null;


                    // Reports nothing found whenever the current result has no albums at
                    // finalization, whatever the outcome of the request.
                    if (_searchResult.Albums.Count == 0)
                    {
                        _analyticsSender.SendEventNothingFound(SearchText);
                    }
                }
            }
        }

        private void UpdateHistorySearchButtonsState()
        {
            HasPreviousSearch = _searchQueryHistory.HasPrevious;
            HasNextSearch = _searchQueryHistory.HasNext;
        }

        private void ClearAllChunksExecute()
        {
            ClearSearch();
        }

        /// <summary>
        /// In history mode the clear reruns StartSearch with empty text, so the history controller
        /// refills the result, subject to the throttle. Otherwise the controller is reset and a
        /// blank view model is shown, while _searchResult and the playlist iterator keep the
        /// previous result.
        /// </summary>
        private void ClearSearch(bool appendToHistory = true)
        {
            SearchText = string.Empty;

            if (_isHistorySearch)
            {
                StartSearch(false);
            }
            else
            {
                SearchContext.InfoSearchController.Reset();
                var searchResult = new SearchResult();

                SearchResultViewModel = new SearchResultViewModel(_applicationContext, searchResult, null, _historyViewModel, _analyticsSender, _isHistorySearch);
            }

            IsSearching = false;

            // The blank entry lets Previous return to the query that was shown before the clear.
            if (appendToHistory)
            {
                _searchQueryHistory.AppendQuery(null, null, null);
                UpdateHistorySearchButtonsState();
            }
        }

        /// <summary>
        /// The restored query reruns with appendToHistory false, so navigating does not grow the
        /// history. The buttons are updated even when there is no previous query.
        /// </summary>
        private void PreviousSearchExecute()
        {
            var query = _searchQueryHistory.GetPreviousQuery();

            if (query != null)
            {
                RestoreSearchQuery(query);
                StartSearch(false);
            }

            UpdateHistorySearchButtonsState();
        }


        private void NextSearchExecute()
        {
            var query = _searchQueryHistory.GetNextQuery();

            if (query != null)
            {
                RestoreSearchQuery(query);
                StartSearch(false);

                UpdateHistorySearchButtonsState();
            }

            UpdateHistorySearchButtonsState();
        }

        /// <summary>
        /// Text and suggestion are cleared first so a restored plain query does not inherit the
        /// previous artist. A blank entry resets the controller and shows an empty view model,
        /// leaving SearchText empty; the caller's StartSearch then takes the empty-query path.
        /// </summary>
        private void RestoreSearchQuery(SearchQueryHistory.SearchQuery search)
        {
            SearchText = string.Empty;
            _suggestionString = null;

            if (string.IsNullOrEmpty(search.SearchText))
            {
                SearchContext.InfoSearchController.Reset();
                var searchResult = new SearchResult();

                SearchResultViewModel = new SearchResultViewModel(_applicationContext, searchResult, null, _historyViewModel, _analyticsSender,  _isHistorySearch);

                return;
            }

            SearchText = search.SearchText;

            if (search.Artist != null)
            {
                _suggestionString = search.Artist.Name;
            }
        }

        /// <summary>
        /// The field must be cleared before TryContinueSearch runs, since a pending continue
        /// request blocks a new one.
        /// </summary>
        private void OnContinueSearchRequestCompleted(SearchRequest searchRequest, bool hasMoreResults)
        {
            UnsubscribeFromContinueSearchRequest();

            SearchResultViewModel.CanContinueSearch = hasMoreResults;
            _continueSearchRequest = null;

            TryContinueSearch();
        }

        /// <summary>
        /// Error, cancel and dequeue stop paging until IsNeedContinueSearching changes again or a
        /// general request completes.
        /// </summary>
        private void OnContinueSearchRequestErrorOccured(SearchRequest searchRequest, Exception exception)
        {
            UnsubscribeFromContinueSearchRequest();
            _continueSearchRequest = null;
        }
        
        private void OnContinueSearchRequestCancelled(SearchRequest searchRequestt)
        {
            UnsubscribeFromContinueSearchRequest();
            _continueSearchRequest = null;
        }

        private void OnContinueSearchRequestDequeued(SearchRequest searchRequest)
        {
            UnsubscribeFromContinueSearchRequest();
            _continueSearchRequest = null;
        }

        /// <summary>
        /// Call only after _continueSearchRequest is set. Unsubscribing must happen before the
        /// field is cleared.
        /// </summary>
        private void SubscribeToContinueSearchRequest()
        {
            _continueSearchRequest.Completed += OnContinueSearchRequestCompleted;
            _continueSearchRequest.Dequeued += OnContinueSearchRequestDequeued;
            _continueSearchRequest.Cancelled += OnContinueSearchRequestCancelled;
            _continueSearchRequest.ErrorOccurred += OnContinueSearchRequestErrorOccured;
        }

        private void UnsubscribeFromContinueSearchRequest()
        {
            _continueSearchRequest.Cancelled -= OnContinueSearchRequestCancelled;            
            _continueSearchRequest.Completed -= OnContinueSearchRequestCompleted;
            _continueSearchRequest.Dequeued -= OnContinueSearchRequestDequeued;
            _continueSearchRequest.ErrorOccurred -= OnContinueSearchRequestErrorOccured;
        }

        #endregion

	    /// <summary>
	    /// Called from the IsActive setter; an inactive panel leaves the player's iterator alone.
	    /// </summary>
	    private void UpdatePlaylistIterator()
	    {
	        if (IsActive && _searchResult != null)
	        {
	            InitializePlaylistIterator(_searchResult);
	        }
	    }

		private void StopSearchController(object obj)
		{
			_applicationContext.DownloadContext.ContentLoadController.CancellAll();
		}

	    /// <summary>
	    /// Each run of non-whitespace characters becomes one word. Example: "Daft  Punk live" gives
	    /// Daft, Punk and live; empty text gives an empty list.
	    /// </summary>
	    private IList ExtractWordsToHighlight(string query)
	    {
	        var resultList = new List<string>();
	        var matches = Regex.Matches(query, @"(\S+)\s*");
            if (matches.Count > 0)
            {
                foreach (Match match in matches)
                {
                    resultList.Add(match.Groups[1].Value);
                }
            }

            return resultList;
	    }

        /// <summary>
        /// Only Add actions are handled. Albums whose artist differs from the current suggestion
        /// get the top-albums option; with the suggestion "Muse", albums by Muse do not offer it.
        /// </summary>
        private void OnAlbumsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var newItem in e.NewItems)
                {
                    var album = newItem as AlbumViewModel;
                    if (album == null)
                    {
                        continue;
                    }

                    album.ArtistTopAlbumsRequested += OnSearchViewModelArtistTopAlbumsRequested;
                    if (album.ArtistName != _suggestionString)
                    {
                        album.SearchArtistTopAlbumsAvailable = true;
                    }
                }
            }    
        }

        /// <summary>
        /// Turns a top-albums click into a search for the album's artist through SearchCommand. It
        /// therefore goes through SearchExecute and the throttle like a typed search.
        /// </summary>
        private void OnSearchViewModelArtistTopAlbumsRequested(object sender, EventArgs e)
        {
            var album = sender as AlbumViewModel;
            if (album == null)
            {
                return;
            }

            SearchText = album.ArtistName;
            SearchCommand.Execute(new SearchStatisticsInfo(StartedBy.ArtistTopAlbumsClick, SearchText, ItWas.Suggestion, topArtist: true));
        }

        /// <summary>
        /// Reuses the player's iterator if it is already a SearchResultPlaylistIterator; any other
        /// iterator is replaced by a new one.
        /// </summary>
        private void InitializePlaylistIterator(SearchResult searchResult)
	    {
	        var searchResultPlaylistIterator = _applicationContext.PlaybackContext.Player.PlaylistIterator as SearchResultPlaylistIterator;
	        
	        if (searchResultPlaylistIterator == null)
	        {
	            searchResultPlaylistIterator = new SearchResultPlaylistIterator();
	            _applicationContext.PlaybackContext.Player.PlaylistIterator = searchResultPlaylistIterator;
	        }

	        searchResultPlaylistIterator.Initialize(searchResult);
	    }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Events from any collection other than the suggestor's current Suggestions are ignored,
        /// and so is every change that arrives during a search. Only Add and Reset are mirrored;
        /// other actions leave SuggestionViewModels unchanged.
        /// </summary>
        private void OnSuggestionsCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            var suggestions = sender as ObservableCollection<Suggestion>;

            if (suggestions == null || suggestions != SearchContext.Suggestor.Suggestions)
            {
                return;
            }

            if (IsSearching)
            {
                return;
            }

            if (notifyCollectionChangedEventArgs.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (Suggestion newItem in notifyCollectionChangedEventArgs.NewItems)
                {
                    SuggestionViewModels.Add(new SuggestionViewModel(newItem));
                }
            }
            else if (notifyCollectionChangedEventArgs.Action == NotifyCollectionChangedAction.Reset)
            {
                SuggestionViewModels.Clear();
            }
        }

        #endregion

        #region Models
        /// <summary>
        /// Bindable chunk item with text, two tooltips, and remove and click commands. Each setter
        /// raises PropertyChanged only when the value changes.
        /// </summary>
        public class ChunkInfo : INotifyPropertyChanged
        {
            #region Fields

            private string _text;
            private ICommand _removeCommand;
            private ICommand _clickCommand;

            private string _removeButtonTooltip;
            private string _textTooltip;

            #endregion

            #region Properties

            public string RemoveButtonTooltip
            {
                get
                {
                    return _removeButtonTooltip;
                }
                set
                {
                    if (_removeButtonTooltip == value)
                    {
                        return;
                    }

                    _removeButtonTooltip = value;

                    OnPropertyChanged("RemoveButtonTooltip");
                }
            }

            public string TextTooltip
            {
                get
                {
                    return _textTooltip;
                }
                set
                {
                    if (_textTooltip == value)
                    {
                        return;
                    }

                    _textTooltip = value;

                    OnPropertyChanged("TextTooltip");
                }
            }

            public string Text
            {
                get { return _text; }
                set
                {
                    if (_text == value)
                    {
                        return;
                    }
                    _text = value;
                    OnPropertyChanged("Text");
                }
            }

            public ICommand RemoveCommand
            {
                get { return _removeCommand; }
                set
                {
                    if (_removeCommand == value)
                    {
                        return;
                    }
                    _removeCommand = value;

                    OnPropertyChanged("RemoveCommand");
                }
            }

            public ICommand ClickCommand
            {
                get { return _clickCommand; }
                set
                {
                    if (_clickCommand == value)
                    {
                        return;
                    }
                    _clickCommand = value;
                    OnPropertyChanged("ClickCommand");
                }
            }

            #endregion

            #region Implementation of INotifyPropertyChanged

            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                // The handler is copied first so an unsubscribe on another thread cannot null it
                // between the check and the call.
                var handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            #endregion
        }
        #endregion
    }
}
