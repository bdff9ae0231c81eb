/*
 * Runs a track search on a background task and reports its outcome through events. Initialize
 * builds or resumes a cancellation source, web context and tracks provider. It bundles them into
 * the search result it returns, so the caller can hand that result back later to continue. Start
 * hands DoSearch to a task, which pulls tracks one at a time from the provider into the result's
 * Results collection. Free-text searches stop after one page, while album searches read until the
 * provider runs dry. Stop cancels through the shared token, and each run ends by raising
 * Cancelled, Completed or ErrorOccurred.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;
using static SolraVio.Miscellaneous.Tools.WebHelper;

namespace SolraVio.Downloader.Logic.Search.Apple
{
    public class AppleTunesInfoSearcher : IInfoSearcher
    {
        /// <summary>
        /// Put into every WebContext built by CreateSearchResult.
        /// </summary>
        private const string UserAgent = "iTunes/11.0.2 (Windows; Microsoft Windows 7 x64 Business Edition Service Pack 1 (Build 7601)) AppleWebKit/536.27.1";

        private readonly string _language;
        /// <summary>
        /// Compared with == after a pre-increment, so a value of zero or less never ends a run by
        /// page; only cancellation or an exhausted provider does.
        /// </summary>
        private readonly int _onePageResultsCount;

        /// <summary>
        /// Written by the background task in DoSearch and read on the caller's thread, hence
        /// volatile.
        /// </summary>
        private volatile bool _isSearching;
        private CancellationTokenSource _cancellationSource;
        private WebContext _webContext;
        private AppleTunesSearchResult _searchResult;
        private AppleTunesTracksProvider _tracksProvider;

        /// <summary>
        /// When true, DoSearch ignores the page size and reads until the provider has no more
        /// tracks.
        /// </summary>
        private bool _isAlbumSearching;

        public AppleTunesInfoSearcher(string culture, int onePageResultsCount = 20)
        {
            _language = culture ?? "en-US";
            _onePageResultsCount = onePageResultsCount;

            _cancellationSource = null;
            _webContext = null;

            _isSearching = false;

            _tracksProvider = null;
            _isAlbumSearching = false;
        }

        #region Implementation of IInfoSearcher

        /// <summary>
        /// When previousSearchResult is an AppleTunesSearchResult, its source, context and provider
        /// are adopted and query is ignored. The next Start then continues from where that provider
        /// stopped and appends to the same Results. Any other ISearchResult type is treated like
        /// null and gets fresh state.
        /// </summary>
        public ISearchResult Initialize(string query, ISearchResult previousSearchResult = null)
        {
            if (_isSearching)
            {
                throw new Exception("Search is still in progress");
            }

            // ReSharper disable ConditionIsAlwaysTrueOrFalse
            var searchResult = previousSearchResult as AppleTunesSearchResult;
            // ReSharper restore ConditionIsAlwaysTrueOrFalse
            if ((previousSearchResult != null) && (searchResult != null))
            {
                _searchResult = searchResult;

                _cancellationSource = _searchResult.CancellationSource;
                _webContext = _searchResult.WebContext;

                _tracksProvider = _searchResult.TracksProvider;
            }
            else
            {
                CreateSearchResult();

                _tracksProvider.Initialize(query, null, _webContext);
            }

            // Restores the page limit, which a prior album Initialize may have turned off.
            _isAlbumSearching = false;

            return _searchResult;
        }

        /// <summary>
        /// Always builds fresh state. Countries come only from AppleTunesTrack items, without
        /// repeats: countries X, X, Y give {X, Y}.
        /// </summary>
        public ISearchResult Initialize(string artist, string album, System.Collections.Generic.IEnumerable<ITrack> currentAlbumTracks)
        {
            if (_isSearching)
            {
                throw new Exception("Search is still in progress");
            }

            CreateSearchResult();

            // get list of countries in album
            var countries = new System.Collections.Generic.List<string>();
            foreach (var track in currentAlbumTracks)
            {
                // ReSharper disable ConditionIsAlwaysTrueOrFalse
                var appleTunesTrack = track as AppleTunesTrack;
                // ReSharper restore ConditionIsAlwaysTrueOrFalse
                if ((appleTunesTrack != null) && (!countries.Contains(appleTunesTrack.Country)))
                {
                    countries.Add(appleTunesTrack.Country);
                }
            }
            var uniqueCountries = countries.ToArray();

            // With no countries the provider is dropped, so DoSearch adds nothing and, unless
            // cancelled, raises Completed with false.
            if (uniqueCountries.Length == 0)
            {
                _tracksProvider = null;
            }
            else
            {
                _tracksProvider.Initialize(artist, album, uniqueCountries, _webContext);
            }

            _isAlbumSearching = true;

            return _searchResult;
        }

        /// <summary>
        /// searchType is ignored; artist is used as the query.
        /// </summary>
        public ISearchResult Initialize(string artist, SearchType searchType, ISearchResult previousSearchResult)
        {
            return Initialize(artist, previousSearchResult);
        }

        public void Start()
        {
            if (_isSearching)
            {
                throw new Exception("Search is still in progress");
            }

            // Set on the caller's thread before the task is queued, so a second Start right after
            // this one throws.
            _isSearching = true;

            // Initialize must run first, or the source is null. If the token is already cancelled,
            // DoSearch raises Cancelled without reading any track.
            Task.Factory.StartNew(DoSearch);
        }

        public void Stop()
        {
            // Does nothing once a run has finished. The same token is also stored in the web
            // context.
            if ((_isSearching) && (_cancellationSource != null))
            {
                _cancellationSource.Cancel();
            }
        }

        public bool IsSearching
        {
            get { return _isSearching; }
        }

        public event EventHandler<InfoSearcherCompletedEventArgs> Completed;

        public event EventHandler Cancelled;

        public event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;

        #endregion

        /// <summary>
        /// Each object is built from the one before it, and any earlier source, context and
        /// provider are replaced without being cancelled.
        /// </summary>
        private void CreateSearchResult()
        {
            _cancellationSource = new CancellationTokenSource();
            _webContext = new WebContext { UserAgent = UserAgent, Cancellation = _cancellationSource.Token };

            _tracksProvider = new AppleTunesTracksProvider(_language);

            _searchResult = new AppleTunesSearchResult(_cancellationSource, _webContext, _tracksProvider);
        }

        private void DoSearch()
        {
            try
            {
                var isCompleted = false;

                if (_tracksProvider != null)
                {
                    var count = 0;
                    while (true)
                    {
                        // Checked once per track, before each fetch.
                        if (_cancellationSource.IsCancellationRequested)
                        {
                            break;
                        }

                        AppleTunesTrack track;
                        if (!_tracksProvider.GetNextTrack(out track))
                        {
                            break;
                        }
                        _searchResult.Results.Add(track);

                        // Page size 20: after the 20th add, count is 20, so the loop ends with
                        // isCompleted true. In album mode the short-circuit skips the increment.
                        if ((!_isAlbumSearching) && (++count == _onePageResultsCount))
                        {
                            isCompleted = true;
                            break;
                        }
                    }
                }

                // Cleared before the events fire so handlers can call Initialize and Start again.
                _isSearching = false;

                // Cancellation wins over completion even when a full page was read.
                if (_cancellationSource.IsCancellationRequested)
                {
                    Cancelled.Raise(this, new EventArgs());
                }
                else
                {
                    Completed.Raise(this, new InfoSearcherCompletedEventArgs(isCompleted));
                }
            }
            catch (Exception exc)
            {
                // Reached by any exception, including ones from the provider or from Completed or
                // Cancelled handlers.
                _isSearching = false;
                ErrorOccurred.Raise(this, new ErrorOccurredEventArgs(exc));
            }
        }
    }
}
