/*
 * Searches a remote JSON music API for tracks and fills the SearchResult that Initialize hands
 * back. A search is either a free-text query paged 50 results at a time, or an artist and album
 * pair that is matched to one album. The caller calls one Initialize overload and then Start,
 * which runs DoSearchAction on a thread-pool task. That worker fetches and parses the tracks,
 * raises Cancelled if Stop was called or Completed otherwise, and then clears the inputs. Album
 * years are cached per search in _albumYears so that an album needs one extra detail request. HTTP
 * failures are retried in GetResponse and reported through ErrorOccurred.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SolraVio.Downloader.InfoSearch;
using SolraVio.Downloader.InfoSearch.Models;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;
using SharpJSON;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolraVio.Downloader.Logic.Search
{
    public class DeezerInfoSearcher : IInfoSearcher
    {
        /// <summary>
        /// Replaced by Initialize once Stop has cancelled it, so a later search on this same
        /// searcher starts uncancelled.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Guards the IsSearching writes, which happen on the caller's thread in Start and on the
        /// worker thread in DoSearchAction.
        /// </summary>
        private readonly object _thisLock = new object();

        private const string BaseUrl = "http://api.deezer.com/2.0/";
        private const string SearchQuery = "search?q=";
        private const string SearchAlbums = "search/album?q=";
        private const string SearchAlbum = "album/";
        private const string SearchIndex = "&index=";
        /// <summary>
        /// Page size that the query paging math relies on; GetResponse also passes this constant to
        /// Thread.Sleep, giving a 50 ms pause between retries.
        /// </summary>
        private const int ElementsPerResult = 50;

        private const int WebRequestMaxTries = 5;
        /// <summary>
        /// Per-request timeout in milliseconds, applied to each attempt in GetResponse.
        /// </summary>
        private const int WaitingTimeout = 10000;

        /// <summary>
        /// Album title to release year; each Initialize rebuilds it, and only GetTracksFromResponse
        /// adds entries, and only when a year was parsed.
        /// </summary>
        private Dictionary<string, int> _albumYears;

        private string _query;
        private string _artist;
        private string _album;

        /// <summary>
        /// Offset sent as the "&amp;index=" parameter of the query request.
        /// </summary>
        private int _index;
        /// <summary>
        /// Offset of the following page, or null when the current page reaches the end of the
        /// total.
        /// </summary>
        private int? _nextIndex;

        private SearchResult _searchResult;
        private SearchResult _previousSearchResult;
        private CancellationToken _cancellationToken;

        /// <summary>
        /// Matches the shortest segment that opens with "(" or "[" and closes with "]" or ")"; the
        /// two kinds need not pair, so "(Live]" matches too.
        /// </summary>
        private Regex _trackNameRegex = new Regex(@"(\(|\[).*?(\]|\))", RegexOptions.IgnoreCase);
        /// <summary>
        /// Lowercase keywords; PrepareTrackName drops any bracketed segment whose lowercased text
        /// contains one of them as a substring, so "Remastered" is caught by "remaster".
        /// </summary>
        private List<string> _versionsToReplace = new List<string> { "album", "explicit", "clean", "reissue", "single", "remaster" };

        #region IInfoSearcher Members

        /// <summary>
        /// True from Start until the worker finishes, and set back to false before Completed or
        /// Cancelled is raised.
        /// </summary>
        public bool IsSearching
        {
            get;
            private set;
        }

        #region Events

        public event EventHandler<InfoSearcherCompletedEventArgs> Completed;
        public event EventHandler Cancelled;
        public event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;

        #endregion

        /// <summary>
        /// Continues paging when given a previous SearchResult: the offset comes from its
        /// NextSearchIndex. A null argument, or a result of another type, starts at offset 0.
        /// </summary>
        public ISearchResult Initialize(string query, ISearchResult previousSearchResult = null)
        {
            _query = query;
            _previousSearchResult = previousSearchResult as SearchResult;
            _index = _previousSearchResult == null ? 0 : _previousSearchResult.NextSearchIndex;

            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }
            // The token is captured here, so Stop cancels whichever search was initialized last.
            _cancellationToken = _cancellationTokenSource.Token;
            _albumYears = new Dictionary<string, int>();
            _searchResult = new SearchResult();

            return _searchResult;
        }

        /// <summary>
        /// DoSearchAction takes this album path only when _query is empty, which is the case on a
        /// new instance and after Clean has run.
        /// </summary>
        public ISearchResult Initialize(string artist, string album, IEnumerable<ITrack> currentAlbumTracks)
        {
            _album = album;
            _artist = artist;

            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }
            _cancellationToken = _cancellationTokenSource.Token;
            _previousSearchResult = null;
            _albumYears = new Dictionary<string, int>();
            _searchResult = new SearchResult();

            return _searchResult;
        }

        public ISearchResult Initialize(string artist, SearchType searchType, ISearchResult previousSearchResult)
        {
            throw new NotSupportedException();
        }

        public void Start()
        {
            lock (_thisLock)
            {
                IsSearching = true;
            }

            // The OnlyOnFaulted continuation runs only if DoSearchAction throws, and it passes the
            // task's exception to OnError.
            var searchTask = Task.Factory.StartNew(DoSearchAction);
            searchTask.ContinueWith(OnError, TaskContinuationOptions.OnlyOnFaulted);
        }

        public void Stop()
        {
            // Stop only signals the token; requests in progress are not interrupted, so the worker
            // finishes its work and then raises Cancelled instead of Completed.
            _cancellationTokenSource.Cancel();
        }

        #endregion

        /// <summary>
        /// Wraps the faulted task's AggregateException into ErrorOccurredEventArgs.
        /// </summary>
        public void OnError(Task t)
        {
            EventsHelper.Raise(ErrorOccurred, this, new ErrorOccurredEventArgs(t.Exception));
        }

        private void DoSearchAction()
        {
            if (!String.IsNullOrEmpty(_query))
            {
                // From offset 150 onward, tracks cached on the previous result are moved into the
                // new result ahead of the fetched page. They are then cleared so they are not
                // added twice.
                if (_index >= 150 && _previousSearchResult.CachedTracks.Count != 0)
                {
                    foreach (var track in _previousSearchResult.CachedTracks)
                    {
                        _searchResult.Results.Add(track);
                    }

                    _previousSearchResult.CachedTracks.Clear();
                }

                GetTracks();
            }
            else if (!String.IsNullOrEmpty(_artist) && !String.IsNullOrEmpty(_album))
            {
                GetAlbumTracks();
            }
            
            lock (_thisLock)
            {
                IsSearching = false;
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                EventsHelper.Raise(Cancelled, this, null);
            }
            else
            {
                // -1 marks that no page follows; the Completed argument carries the same fact as a
                // bool.
                _searchResult.NextSearchIndex = _nextIndex.HasValue ? _nextIndex.Value : -1;
                EventsHelper.Raise(Completed, this, new InfoSearcherCompletedEventArgs(_nextIndex.HasValue));
            }

            // Clearing the inputs lets the next Initialize choose the path: a leftover _query
            // would keep the album path from being reached.
            Clean();
        }

        private void Clean()
        {
            _query = null;
            _artist = null;
            _album = null;
        }

        #region Private Members

        #region Actions

        private void GetTracks()
        {
            try
            {
                // For example, the query "a b" at offset 100 gives "search?q=a%20b&index=100".
                string requestUrl = BaseUrl + SearchQuery + Uri.EscapeDataString(_query) + SearchIndex + _index;
                string response = GetResponse(requestUrl);

                JSONObject wholeDataJson = new JSONObject(response);
                JSONArray responseArray = wholeDataJson.GetJSONArray("data");

                int total = wholeDataJson.GetInt("total");

                // Example with a total of 120: at offset 50 the remainder is 70, which is more
                // than 50, so the next offset is 100. At offset 100 the remainder is 20, so
                // _nextIndex becomes null and NextSearchIndex -1.
                if (total - _index <= ElementsPerResult)
                {
                    _nextIndex = null;
                }
                else
                {
                    _nextIndex = _index + ElementsPerResult;
                }

                // _nextIndex is already set before parsing. The empty catch means a failed request
                // or parse ends the page quietly, keeping any tracks added so far.
                GetTracksFromResponse(responseArray);
            }
            catch (Exception)
            {
            }
        }

        private void GetAlbumTracks()
        {
            try
            {
                // Artist and album are joined by a space into a single escaped album search term.
                string requestUrl = BaseUrl + SearchAlbums + Uri.EscapeDataString(_artist + " " + _album);
                string response = GetResponse(requestUrl);

                JSONObject wholeDataJson = new JSONObject(response);
                JSONArray responseArray = wholeDataJson.GetJSONArray("data");

                if (responseArray == null || responseArray.Length == 0)
                {
                    return;
                }

                for (int i = 0; i < responseArray.Length; i++)
                {
                    var albumJson = responseArray.Get(i) as JSONObject;
                    if (albumJson == null || String.IsNullOrEmpty(albumJson.GetString("type")) || albumJson.GetString("type") != "album")
                    {
                        continue;
                    }

                    string albumTitle = albumJson.GetStringDefault("title");
                    // Exact, case-sensitive title comparison with the requested album; entries
                    // that don't match are passed over.
                    if (String.IsNullOrEmpty(albumTitle) || albumTitle != _album)
                    {
                        continue;
                    }

                    int albumId = albumJson.GetInt("id");
                    string resourceLocation = BaseUrl + SearchAlbum + albumId;
                    // A second request fetches the matched album's details, which carry its
                    // tracklist and release date.
                    response = GetResponse(resourceLocation);

                    wholeDataJson = new JSONObject(response);

                    int? albumYear;
                    // Reads a cached year when one exists; a year fetched here is not stored in
                    // the cache.
                    if (_albumYears.ContainsKey(_album))
                    {
                        albumYear = _albumYears[_album];
                    }
                    else
                    {
                        albumYear = GetAlbumYear(wholeDataJson);
                    }

                    JSONArray tracksArray = wholeDataJson.GetJSONObject("tracks").GetJSONArray("data");

                    for (int t = 0; t < tracksArray.Length; t++)
                    {
                        JSONObject trackJson = tracksArray.Get(t) as JSONObject;
                        if (trackJson == null || String.IsNullOrEmpty(trackJson.GetString("type")) || trackJson.GetString("type") != "track")
                        {
                            continue;
                        }

                        string trackTitle = trackJson.GetString("title");
                        TimeSpan duration = TimeSpan.FromSeconds(trackJson.GetInt("duration"));

                        Track track = new Track();
                        // Artist and album names come from the caller's inputs, not from the
                        // response.
                        track.ArtistName = _artist;
                        track.AlbumName = _album;
                        track.TrackName = PrepareTrackName(trackTitle);
                        track.AlbumYear = albumYear;
                        track.Duration = duration;
                        _searchResult.Results.Add(track);
                    }

                    // Only the first album that matches contributes tracks.
                    break;
                }

            }
            catch (Exception)
            {
            }
        }

        private void GetTracksFromResponse(JSONArray responseArray)
        {
            for (int i = 0; i < responseArray.Length; i++)
            {
                var objectJson = responseArray.Get(i) as JSONObject;
                if (objectJson == null || String.IsNullOrEmpty(objectJson.GetString("type")) || objectJson.GetString("type") != "track")
                {
                    continue;
                }

                Track track = new Track();

                var artistJson = (JSONObject)objectJson.Get("artist");
                if (artistJson != null)
                {
                    track.ArtistName = artistJson.GetStringDefault("name");
                }

                var albumJson = (JSONObject)objectJson.Get("album");
                if (albumJson != null)
                {
                    track.AlbumName = albumJson.GetStringDefault("title");

                    // A cache hit avoids a request. On a miss, each track makes one album-detail
                    // request, and an album whose year stays null is fetched again for each of its
                    // tracks.
                    if (_albumYears.ContainsKey(track.AlbumName))
                    {
                        track.AlbumYear = _albumYears[track.AlbumName];
                    }
                    else
                    {
                        string albumId = albumJson.GetStringDefault("id");
                        if (!String.IsNullOrEmpty(albumId))
                        {
                            string responseAlbum = GetResponse(BaseUrl + SearchAlbum + albumId);
                            JSONObject albumDataJson = new JSONObject(responseAlbum);
                            var albumYear = GetAlbumYear(albumDataJson);
                            track.AlbumYear = albumYear;

                            if (track.AlbumYear != null)
                            {
                                _albumYears.Add(track.AlbumName, track.AlbumYear.Value);
                            }
                        }
                    }
                }

                string trackTitle = objectJson.GetStringDefault("title");
                track.TrackName = PrepareTrackName(trackTitle);

                // Duration is read as a string and parsed; text that is not numeric throws, and
                // GetTracks' catch then ends the loop with earlier tracks kept.
                track.Duration = TimeSpan.FromSeconds(Int32.Parse(objectJson.GetStringDefault("duration")));


                _searchResult.Results.Add(track);
            }
        }

        /// <summary>
        /// Example: "Song (Remastered) [Live]" loses "(Remastered)" because it contains "remaster"
        /// but keeps "[Live]". Trim only touches the ends, so the result is "Song  [Live]" with a
        /// double space.
        /// </summary>
        private string PrepareTrackName(string trackName)
        {
            var matches = _trackNameRegex.Matches(trackName);
            foreach (var match in matches)
            {
                var valueToProcess = match.ToString();
                var contains = _versionsToReplace.Any(valueToProcess.ToLowerInvariant().Contains);
                if (contains)
                {
                    // Replace removes every occurrence of the matched segment text, not only the
                    // matched position.
                    trackName = trackName.Replace(valueToProcess, string.Empty);
                }
            }

            trackName = trackName.Trim();
            return trackName;
        }

        #endregion

        /// <summary>
        /// Makes up to five attempts, each with a 10 s timeout, and stops at the first success.
        /// After the fifth failure it raises ErrorOccurred and returns null.
        /// </summary>
        private string GetResponse(string requestUrl)
        {
            int tries = WebRequestMaxTries;
            string response = null;

            while (tries > 0)
            {
                HttpWebRequest request = WebRequest.Create(requestUrl) as HttpWebRequest;
                request.Timeout = WaitingTimeout;

                try
                {
                    using (var httpResponse = request.GetResponse() as HttpWebResponse)
                    using (var reader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        response = reader.ReadToEnd();
                    }
                }
                catch (Exception e)
                {
                    tries--;

                    if (tries == 0)
                    {
                        EventsHelper.Raise(ErrorOccurred, this, new ErrorOccurredEventArgs(e));

                        break;
                    }

                    Thread.Sleep(ElementsPerResult);

                    continue;
                }

                break;
            }

            return response;
        }

        /// <summary>
        /// Parses the first four characters of "release_date" as the year. A missing or empty date
        /// gives null; fewer than four characters makes Substring throw, and non-digits make
        /// Int32.Parse throw.
        /// </summary>
        private static int? GetAlbumYear(JSONObject jsonObject)
        {
            string date = jsonObject.GetStringDefault("release_date");
            int? albumYear = null;
            if (!String.IsNullOrEmpty(date))
            {
                date = date.Substring(0, 4);
                albumYear = Int32.Parse(date);
            }
            return albumYear;
        }

        #endregion
    }
}
