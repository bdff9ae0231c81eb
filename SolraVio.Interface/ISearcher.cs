using System;
using System.Collections.Generic;

namespace SolraVio.Interface
{
    /// <summary>
    /// Handles the end of a search with the versions found.
    /// </summary>
    /// <param name="sender">The searcher.</param>
    /// <param name="tokens">The versions found, best first where the searcher ranks them.</param>
    public delegate void SearchCompletedEventHandler(object sender, IEnumerable<ITrackToken> tokens);

    /// <summary>
    /// Searches the playable versions of a track in one content source, in the background.
    /// </summary>
    public interface ISearcher
    {
        /// <summary>
        /// Starts searching the versions of the track.
        /// </summary>
        void StartSearch(Track track);

        /// <summary>
        /// Requests the search in progress to stop; it ends with <see cref="Cancelled"/>.
        /// </summary>
        void CancelSearch();

        /// <summary>
        /// True while a search is in progress.
        /// </summary>
        bool IsSearching { get; }

        /// <summary>
        /// Occurs when a search has found its versions.
        /// </summary>
        event SearchCompletedEventHandler Completed;

        /// <summary>
        /// Occurs when a search was cancelled.
        /// </summary>
        event EventHandler Cancelled;

        /// <summary>
        /// Occurs when a search failed.
        /// </summary>
        event EventHandler ErrorOccured;
    }

    /// <summary>
    /// A player that plays a track through one of its versions, found by its content searchers.
    /// </summary>
    public interface IMultiVersionTrackPlayer
    {
    }
}
