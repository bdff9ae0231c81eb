/*
 * Searches previously downloaded tracks in the history storage by keyword on a background task. An
 * Initialize overload stores the query and artist and hands back a fresh HistorySearchResult;
 * Start then runs Search, which adds matching tracks straight into that same result's Results
 * collection, so the caller watches it fill. The task ends by raising Completed, or Cancelled when
 * cancellation was requested and an exception escaped, or ErrorOccurred for other exceptions; Stop
 * cancels the token and raises Cancelled itself. Initialize throws while IsSearching is true, so
 * it must be called between searches.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.Logic.History
{
    public class HistoryInfoSearcher : IInfoSearcher
    {
        private const int Timeout = 5000;

        private IHistoryStorage _historyStorage;
        private string _query;
        private string _artist;
        private HistorySearchResult _searchResult;

        private CancellationTokenSource _cancellationTokenSource;
        private object _lock = new object();

        public HistoryInfoSearcher(IHistoryStorage storage)
        {
            if (storage == null)
            {
                throw new ArgumentNullException("storage");
            }

            _historyStorage = storage;
            _searchResult = new HistorySearchResult();
        }

        public ISearchResult Initialize(string query, ISearchResult previousSearchResult)
        {
            lock (_lock)
            {
                if (IsSearching)
                {
                    throw new InvalidOperationException("HistoryInfoSearcher IsSearching");
                }

                _query = query;
                // Clearing the artist makes a query-only search ignore any artist from an earlier
                // call.
                _artist = string.Empty;
                _searchResult = new HistorySearchResult();
                return _searchResult;
            }
        }

        public ISearchResult Initialize(
            string artist, 
            string query, 
            IEnumerable<ITrack> currentAlbumTracks)
        {
            lock (_lock)
            {
                if (IsSearching)
                {
                    throw new InvalidOperationException("HistoryInfoSearcher IsSearching");
                }

                _query = query;
                // A null or empty artist leaves _artist as set by the previous Initialize call, so
                // its words can still join the keywords.
                if (!string.IsNullOrEmpty(artist))
                {
                    _artist = artist;
                }

                _searchResult = new HistorySearchResult();
                return _searchResult;
            }
        }

        public ISearchResult Initialize(string artist, SearchType searchType, ISearchResult previousSearchResult)
        {
            throw new NotSupportedException();
        }

        public void Start()
        {
            // A new token source per run, captured by the task as cts, so a later Start cannot
            // redirect this run's cancellation checks to another source.
            var cts = new CancellationTokenSource();
            _cancellationTokenSource = cts;
            IsSearching = true;
            // Passing cts.Token means the task is cancelled without running its body if the token
            // is cancelled before it starts.
            Task.Factory.StartNew(
                () =>
                {
                    try
                    {
                        Search(cts.Token);
                        // Stop has already cleared IsSearching and raised Cancelled, so a search
                        // that returns after cancellation exits without Completed.
                        if (cts.IsCancellationRequested)
                        {
                            return;
                        }

                        IsSearching = false;
                        NotifySearchCompleted();
                    }
                    catch (Exception e)
                    {
                        if (cts.IsCancellationRequested)
                        {
                            IsSearching = false;
                            NotifyCancelled();
                        }
                        else
                        {
                            IsSearching = false;
                            NotifyErrorOccurred(e);
                        }
                    }
                },
                cts.Token);
        }

        public void Stop()
        {
            IsSearching = false;
            _cancellationTokenSource.Cancel();
            NotifyCancelled();
        }

        public bool IsSearching { get; private set; }
        public event EventHandler<InfoSearcherCompletedEventArgs> Completed;
        public event EventHandler Cancelled;
        public event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;

        private void NotifyCancelled()
        {
            EventsHelper.Raise(Cancelled, this, null);
        }

        private void NotifyErrorOccurred(Exception exception)
        {
            EventsHelper.Raise(ErrorOccurred, this, new ErrorOccurredEventArgs(exception));
        }

        private void NotifySearchCompleted()
        {
            EventsHelper.Raise(Completed, this, new InfoSearcherCompletedEventArgs(false));
        }

        private void Search(CancellationToken token)
        {
            // Captured once so every result of this run goes to the result object returned by the
            // Initialize that preceded Start.
            var searchResult = _searchResult;
            if (!string.IsNullOrEmpty(_query))
            {
                // Keywords are the query's words followed by the artist's words; query "love song"
                // with artist "blue" gives love, song, blue. A query of only whitespace yields an
                // empty list, so no track matches.
                var words = SplitKeywordStringByWords(_query) ?? new List<string>();
                if (!string.IsNullOrEmpty(_artist))
                {
                    var artistWords = SplitKeywordStringByWords(_artist);
                    if (artistWords != null)
                    {
                        words.AddRange(artistWords);
                    }
                }

                foreach (var track in _historyStorage.Tracks)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    // Counts case-insensitive occurrences of every word across artist, album and
                    // track name, substrings included; a track "Love Song" by "Blue Band" scores 3
                    // against love, song, blue and is added, since any count above zero qualifies.
                    var occurences = 0;
                    foreach (var word in words)
                    {
                        // Escaping makes each word match literally, so characters such as "." or
                        // "+" in a keyword are not read as regex syntax.
                        var pattern = Regex.Escape(word);

                        if (!string.IsNullOrEmpty(track.ArtistName))
                        {
                            var matches = Regex.Matches(track.ArtistName, pattern, RegexOptions.IgnoreCase);
                            occurences += matches.Count;
                        }

                        if (!string.IsNullOrEmpty(track.AlbumName))
                        {
                            var matches = Regex.Matches(track.AlbumName, pattern, RegexOptions.IgnoreCase);
                            occurences += matches.Count;
                        }

                        if (!string.IsNullOrEmpty(track.TrackName))
                        {
                            var matches = Regex.Matches(track.TrackName, pattern, RegexOptions.IgnoreCase);
                            occurences += matches.Count;
                        }
                    }

                    if (occurences > 0)
                    {
                        searchResult.Results.Add(track);
                    }
                }
            }
            else
            {
                // With no query every stored track is returned.
                foreach (var track in _historyStorage.Tracks)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    searchResult.Results.Add(track);
                }
            }
        }

        private List<string> SplitKeywordStringByWords(string input)
        {
            // Each match captures one run of non-whitespace, so "  a   b " gives a and b; input
            // with no such run returns null rather than an empty list, which callers replace or
            // skip.
            var matches = Regex.Matches(input, @"(\S+)\s*");
            if (matches.Count > 0)
            {
                var matchStrings = new List<string>();
                foreach (Match match in matches)
                {
                    matchStrings.Add(match.Groups[1].Value);
                }

                return matchStrings;
            }

            return null;
        }
    }
}
