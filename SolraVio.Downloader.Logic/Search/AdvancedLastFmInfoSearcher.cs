using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolraVio.Downloader.InfoSearch;
using SolraVio.Downloader.InfoSearch.Models;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;
using SharpJSON;

namespace SolraVio.Downloader.Logic.Search
{
    /// <summary>
    /// The web info search over the Last.fm API: tracks by text (track.search) or an artist's top
    /// tracks (artist.getTopTracks), a page per Start, each track completed with its album and
    /// duration (track.getInfo) and the album's year (album.getinfo); or all tracks of one album
    /// (album.getinfo). Work runs on a background task; the outcome is raised on that task.
    /// </summary>
    public class AdvancedLastFmInfoSearcher : IInfoSearcher
    {
        #region Nested types

        /// <summary>
        /// An album met during a search, with what was learnt about it.
        /// </summary>
        public class AlbumEntry
        {
            /// <summary>
            /// The artist of the album.
            /// </summary>
            public string ArtistName { get; set; }

            /// <summary>
            /// The album name.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// The release year, when known.
            /// </summary>
            public int? Year { get; set; }
        }

        private enum SearchMode
        {
            Text,
            TopArtistTracks,
            Album
        }

        #endregion

        #region Constants

        private const int TracksPerPage = 10;

        #endregion

        #region Fields

        private readonly IRequestGenerator _requestGenerator;
        private readonly Dictionary<string, AlbumEntry> _albums = new Dictionary<string, AlbumEntry>();
        private readonly Regex _yearRegex = new Regex(@"\b\d{4}\b");
        private CancellationTokenSource _cancellationTokenSource;
        private SearchMode _mode;
        private string _query;
        private string _album;
        private int _page;
        private SearchResult _searchResult;
        private SearchResult _previousSearchResult;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a searcher that signs its calls through the generator.
        /// </summary>
        public AdvancedLastFmInfoSearcher(IRequestGenerator requestGenerator)
        {
            if (requestGenerator == null)
            {
                throw new ArgumentNullException("requestGenerator");
            }

            _requestGenerator = requestGenerator;
        }

        #endregion

        #region IInfoSearcher Members

        /// <summary>
        /// True from Start until the outcome is raised.
        /// </summary>
        public bool IsSearching { get; private set; }

        public event EventHandler<InfoSearcherCompletedEventArgs> Completed;
        public event EventHandler Cancelled;
        public event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;

        /// <summary>
        /// Search by text. With the result of an earlier search of the same text, the next page
        /// follows it.
        /// </summary>
        public ISearchResult Initialize(string query, ISearchResult previousSearchResult = null)
        {
            return InitializeSearch(SearchMode.Text, query, null, previousSearchResult);
        }

        /// <summary>
        /// All tracks of an album.
        /// </summary>
        public ISearchResult Initialize(string artist, string album, IEnumerable<ITrack> currentAlbumTracks)
        {
            return InitializeSearch(SearchMode.Album, artist, album, null);
        }

        /// <summary>
        /// An artist's top tracks; only SearchType.TopArtistTracks is supported.
        /// </summary>
        public ISearchResult Initialize(string artist, SearchType searchType, ISearchResult previousSearchResult = null)
        {
            if (searchType != SearchType.TopArtistTracks)
            {
                throw new NotSupportedException();
            }

            return InitializeSearch(SearchMode.TopArtistTracks, artist, null, previousSearchResult);
        }

        /// <summary>
        /// Returns at once; the search runs on a background task.
        /// </summary>
        public void Start()
        {
            IsSearching = true;
            Task.Factory.StartNew(DoSearch);
        }

        /// <summary>
        /// Asks the running search to stop; it then raises Cancelled.
        /// </summary>
        public void Stop()
        {
            _cancellationTokenSource.Cancel();
        }

        #endregion

        #region Private methods

        private ISearchResult InitializeSearch(SearchMode mode, string query, string album, ISearchResult previousSearchResult)
        {
            if (IsSearching)
            {
                throw new InvalidOperationException("AdvancedLastFmInfoSearcher IsSearching");
            }

            _mode = mode;
            _query = query;
            _album = album;
            _previousSearchResult = previousSearchResult as SearchResult;
            _page = _previousSearchResult != null && _previousSearchResult.NextSearchIndex > 0 ? _previousSearchResult.NextSearchIndex : 1;
            _cancellationTokenSource = new CancellationTokenSource();
            _searchResult = new SearchResult();
            return _searchResult;
        }

        private void DoSearch()
        {
            try
            {
                var hasMoreResults = false;
                switch (_mode)
                {
                    case SearchMode.Text:
                        // A tag ("#" and its name), typed or picked as a suggestion, is searched as the tag.
                        hasMoreResults = _query.StartsWith("#") ? SearchTopArtistTracks() : SearchByText();
                        break;
                    case SearchMode.TopArtistTracks:
                        hasMoreResults = SearchTopArtistTracks();
                        break;
                    case SearchMode.Album:
                        SearchAlbumTracks();
                        break;
                }

                // Cleared before the events, so handlers see the searcher idle.
                IsSearching = false;
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    EventsHelper.Raise(Cancelled, this, EventArgs.Empty);
                    return;
                }

                // The page to ask next; a continued search of an earlier result moves that one on
                // too, so the search after it asks for the page after this one.
                _searchResult.NextSearchIndex = hasMoreResults ? _page + 1 : -1;
                if (_previousSearchResult != null)
                {
                    _previousSearchResult.NextSearchIndex = _searchResult.NextSearchIndex;
                }

                EventsHelper.Raise(Completed, this, new InfoSearcherCompletedEventArgs(hasMoreResults));
            }
            catch (Exception exception)
            {
                IsSearching = false;
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    EventsHelper.Raise(Cancelled, this, EventArgs.Empty);
                }
                else
                {
                    EventsHelper.Raise(ErrorOccurred, this, new ErrorOccurredEventArgs(exception));
                }
            }
        }

        /// <summary>
        /// One page of track.search; true when more pages follow.
        /// </summary>
        private bool SearchByText()
        {
            var results = Request(string.Format("method=track.search&track={0}&page={1}&limit={2}", Uri.EscapeDataString(_query), _page, TracksPerPage))
                .GetJSONObject("results");
            var tracks = results.GetJSONObject("trackmatches").GetJSONArray("track");
            for (var i = 0; i < tracks.Length; i++)
            {
                var track = tracks.GetJSONObject(i);
                AddTrack(track.GetString("artist"), track.GetString("name"));
            }

            var total = int.Parse(results.GetString("opensearch:totalResults"));
            return _page * TracksPerPage < total;
        }

        /// <summary>
        /// One page of artist.getTopTracks, or of tag.getTopTracks for a tag ("#" and its name);
        /// true when more pages follow.
        /// </summary>
        private bool SearchTopArtistTracks()
        {
            var isTag = _query.StartsWith("#");
            var topTracks = Request(isTag
                    ? string.Format("method=tag.gettoptracks&tag={0}&page={1}&limit={2}", Uri.EscapeDataString(_query.Substring(1)), _page, TracksPerPage)
                    : string.Format("method=artist.gettoptracks&artist={0}&page={1}&limit={2}", Uri.EscapeDataString(_query), _page, TracksPerPage))
                .GetJSONObject(isTag ? "tracks" : "toptracks");
            var tracks = topTracks.GetJSONArray("track");
            for (var i = 0; i < tracks.Length; i++)
            {
                var track = tracks.GetJSONObject(i);
                AddTrack(track.GetJSONObject("artist").GetString("name"), track.GetString("name"));
            }

            var totalPages = int.Parse(topTracks.GetJSONObject("@attr").GetString("totalPages"));
            return _page < totalPages;
        }

        /// <summary>
        /// Every track of the album, in album order.
        /// </summary>
        private void SearchAlbumTracks()
        {
            var album = GetAlbumInfo(_query, _album);
            var entry = GetAlbumEntry(_query, _album, album);
            var tracks = album.GetJSONObject("tracks").GetJSONArray("track");
            for (var i = 0; i < tracks.Length; i++)
            {
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();
                var trackJson = tracks.GetJSONObject(i);
                _searchResult.Results.Add(new Track
                {
                    ArtistName = entry.ArtistName,
                    AlbumName = entry.Name,
                    AlbumYear = entry.Year,
                    TrackName = trackJson.GetString("name"),
                    Duration = TimeSpan.FromSeconds(ParseNumber(trackJson.GetStringDefault("duration")))
                });
            }
        }

        /// <summary>
        /// Adds a found track with its album, year and duration; a track Last.fm knows no more
        /// about is added with its names only.
        /// </summary>
        private void AddTrack(string artistName, string trackName)
        {
            _cancellationTokenSource.Token.ThrowIfCancellationRequested();
            var track = new Track { ArtistName = artistName, TrackName = trackName };
            try
            {
                var info = Request(string.Format("method=track.getInfo&artist={0}&track={1}", Uri.EscapeDataString(artistName), Uri.EscapeDataString(trackName)))
                    .GetJSONObject("track");
                track.Duration = TimeSpan.FromMilliseconds(ParseNumber(info.GetStringDefault("duration")));
                var album = info.GetJSONObjectDefault("album");
                if (album != null)
                {
                    var entry = GetAlbumEntry(album.GetString("artist"), album.GetString("title"), null);
                    track.AlbumName = entry.Name;
                    track.AlbumYear = entry.Year;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
            }

            _searchResult.Results.Add(track);
        }

        /// <summary>
        /// What is known of an album, asking album.getinfo the first time it is met.
        /// </summary>
        private AlbumEntry GetAlbumEntry(string artistName, string albumName, JSONObject albumInfo)
        {
            var key = artistName + "\n" + albumName;
            AlbumEntry entry;
            if (_albums.TryGetValue(key, out entry))
            {
                return entry;
            }

            entry = new AlbumEntry { ArtistName = artistName, Name = albumName };
            try
            {
                var info = albumInfo ?? GetAlbumInfo(artistName, albumName);
                var year = _yearRegex.Match(info.GetStringDefault("releasedate", string.Empty));
                if (year.Success)
                {
                    entry.Year = int.Parse(year.Value);
                }
            }
            catch (Exception)
            {
            }

            _albums[key] = entry;
            return entry;
        }

        private JSONObject GetAlbumInfo(string artistName, string albumName)
        {
            return Request(string.Format("method=album.getinfo&artist={0}&album={1}", Uri.EscapeDataString(artistName), Uri.EscapeDataString(albumName)))
                .GetJSONObject("album");
        }

        private JSONObject Request(string arguments)
        {
            var context = new WebHelper.WebContext { Cancellation = _cancellationTokenSource.Token };
            return new JSONObject(WebHelper.GetAllWebContentAsText(_requestGenerator.GenerateRequest(arguments), context));
        }

        private static double ParseNumber(string text)
        {
            double number;
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        #endregion
    }
}
