using System.Collections.Generic;
using SolraVio.Downloader.Logic.Models;

namespace SolraVio.Downloader.UI.Search
{
    /// <summary>
    /// The searches made, for going back and forward through them as a browser does: a query
    /// appended after going back replaces the queries that were ahead.
    /// </summary>
    public class SearchQueryHistory
    {
        #region Nested types

        /// <summary>
        /// One search: its text and, for a top-artist search, the artist.
        /// </summary>
        public class SearchQuery
        {
            /// <summary>
            /// A query; any part may be null (all null for an empty search).
            /// </summary>
            public SearchQuery(Artist artist, Album album, string searchText)
            {
                Artist = artist;
                Album = album;
                SearchText = searchText;
            }

            /// <summary>
            /// The artist whose top tracks were searched, or null.
            /// </summary>
            public Artist Artist { get; private set; }

            /// <summary>
            /// The album that was searched, or null.
            /// </summary>
            public Album Album { get; private set; }

            /// <summary>
            /// The search text, or null for an empty search.
            /// </summary>
            public string SearchText { get; private set; }
        }

        #endregion

        #region Fields

        private readonly List<SearchQuery> _queries = new List<SearchQuery>();

        /// <summary>
        /// The index of the query shown now; -1 while the history is empty.
        /// </summary>
        private int _currentIndex = -1;

        #endregion

        #region Properties

        /// <summary>
        /// True when there is a query before the current one.
        /// </summary>
        public bool HasPrevious
        {
            get { return _currentIndex > 0; }
        }

        /// <summary>
        /// True when there is a query after the current one.
        /// </summary>
        public bool HasNext
        {
            get { return _currentIndex < _queries.Count - 1; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Makes a new query the current one, dropping the queries after the current one. A query
        /// equal to the current one is not added twice.
        /// </summary>
        public void AppendQuery(Artist artist, Album album, string searchText)
        {
            if (_currentIndex >= 0)
            {
                var current = _queries[_currentIndex];
                if (GetArtistName(current.Artist) == GetArtistName(artist) && current.Album == album && current.SearchText == searchText)
                {
                    return;
                }
            }

            _queries.RemoveRange(_currentIndex + 1, _queries.Count - _currentIndex - 1);
            _queries.Add(new SearchQuery(artist, album, searchText));
            _currentIndex = _queries.Count - 1;
        }

        /// <summary>
        /// Steps back and returns the query there; null when there is none.
        /// </summary>
        public SearchQuery GetPreviousQuery()
        {
            if (!HasPrevious)
            {
                return null;
            }

            _currentIndex--;
            return _queries[_currentIndex];
        }

        /// <summary>
        /// Steps forward and returns the query there; null when there is none.
        /// </summary>
        public SearchQuery GetNextQuery()
        {
            if (!HasNext)
            {
                return null;
            }

            _currentIndex++;
            return _queries[_currentIndex];
        }

        private static string GetArtistName(Artist artist)
        {
            return artist == null ? null : artist.Name;
        }

        #endregion
    }
}
