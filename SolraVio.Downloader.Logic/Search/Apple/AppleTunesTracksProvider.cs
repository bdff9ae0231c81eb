using System;
using System.Collections.Generic;
using SolraVio.Miscellaneous.Tools;
using SharpJSON;

namespace SolraVio.Downloader.Logic.Search.Apple
{
    /// <summary>
    /// Hands out, one at a time, the songs the iTunes Search API finds: for a text, page after page
    /// of each store; for an album, its songs in each given store, every song once.
    /// </summary>
    public class AppleTunesTracksProvider
    {
        #region Constants

        private const string SearchUrlTemplate = "https://itunes.apple.com/search?term={0}&media=music&entity=song&country={1}&lang={2}&limit={3}&offset={4}";
        private const int PageSize = 50;

        #endregion

        #region Fields

        private readonly string _language;
        private readonly Queue<AppleTunesTrack> _tracks = new Queue<AppleTunesTrack>();
        private readonly HashSet<string> _handedOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Queue<string> _countries = new Queue<string>();
        private WebHelper.WebContext _webContext;
        private string _term;
        private string _artist;
        private string _album;
        private int _offset;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a provider for the culture ("en-US"): its region is the default store and its
        /// language the language of the answers.
        /// </summary>
        public AppleTunesTracksProvider(string language)
        {
            _language = language;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Prepares a text search in the given stores, or in the store of the culture when none
        /// are given.
        /// </summary>
        public void Initialize(string query, string[] countries, WebHelper.WebContext webContext)
        {
            Reset(query, null, null, countries, webContext);
        }

        /// <summary>
        /// Prepares the search of an album's songs in the given stores.
        /// </summary>
        public void Initialize(string artist, string album, string[] countries, WebHelper.WebContext webContext)
        {
            Reset(artist + " " + album, artist, album, countries, webContext);
        }

        /// <summary>
        /// The next song; false when there are no more.
        /// </summary>
        public bool GetNextTrack(out AppleTunesTrack track)
        {
            while (_tracks.Count == 0 && _countries.Count > 0)
            {
                ReadNextPage();
            }

            track = _tracks.Count > 0 ? _tracks.Dequeue() : null;
            return track != null;
        }

        #endregion

        #region Private methods

        private void Reset(string term, string artist, string album, string[] countries, WebHelper.WebContext webContext)
        {
            _term = term;
            _artist = artist;
            _album = album;
            _webContext = webContext;
            _offset = 0;
            _tracks.Clear();
            _handedOut.Clear();
            _countries = new Queue<string>(countries ?? new[] { DefaultCountry() });
        }

        /// <summary>
        /// Reads one page of the current store; a short page ends that store.
        /// </summary>
        private void ReadNextPage()
        {
            var country = _countries.Peek();
            var url = string.Format(SearchUrlTemplate, Uri.EscapeDataString(_term), country,
                                    _language.Replace('-', '_').ToLowerInvariant(), PageSize, _offset);
            var results = new JSONObject(WebHelper.GetAllWebContentAsText(url, _webContext)).GetJSONArray("results");
            for (var i = 0; i < results.Length; i++)
            {
                var song = results.GetJSONObject(i);
                var track = new AppleTunesTrack
                {
                    ArtistName = song.GetStringDefault("artistName"),
                    AlbumName = song.GetStringDefault("collectionName"),
                    TrackName = song.GetStringDefault("trackName"),
                    Duration = TimeSpan.FromMilliseconds(double.Parse(song.GetStringDefault("trackTimeMillis", "0"))),
                    CoverUrl = song.GetStringDefault("artworkUrl100"),
                    TrackNumber = int.Parse(song.GetStringDefault("trackNumber", "0")),
                    Country = country
                };
                var releaseDate = song.GetStringDefault("releaseDate");
                if (!string.IsNullOrEmpty(releaseDate) && releaseDate.Length >= 4)
                {
                    track.AlbumYear = int.Parse(releaseDate.Substring(0, 4));
                }

                if (_album != null && (!string.Equals(track.AlbumName, _album, StringComparison.OrdinalIgnoreCase) ||
                                       !string.Equals(track.ArtistName, _artist, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // A song found in several stores is handed out once.
                if (_handedOut.Add(track.ArtistName + "\n" + track.AlbumName + "\n" + track.TrackName))
                {
                    _tracks.Enqueue(track);
                }
            }

            _offset += PageSize;
            if (results.Length < PageSize)
            {
                _countries.Dequeue();
                _offset = 0;
            }
        }

        private string DefaultCountry()
        {
            var parts = _language.Split('-');
            return parts.Length > 1 ? parts[parts.Length - 1].ToLowerInvariant() : "us";
        }

        #endregion
    }
}
