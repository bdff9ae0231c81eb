/*
 * Implements ISearcher by running one lookup per StartSearch on a new thread and reporting the
 * outcome through Completed, Cancelled or ErrorOccured. A track whose Url is an absolute file URI
 * comes back as one token with rank 1.0. Any other track is looked up in the shared
 * FileSearcherService. Cancellation is a flag checked only after the lookup, so it decides which
 * event fires but does not cut the work short.
 */
using SolraVio.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolraVio.Tools;
using System.IO;
using NLog;

namespace SolraVio.LocalMusicStorage
{
    public class LocalMusicSearcher : ISearcher
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="contentProviderID"></param>
        public LocalMusicSearcher(object contentProviderID)
        {
            this.IsSearching = false;
            this._contentProviderID = contentProviderID;
            this._isCancellationRequested = false;
        }

        /// <summary>
        /// Start search for the specified track
        /// </summary>
        /// <param name="track"></param>
        public void StartSearch(Track track)
        {
            // IsSearching is set before the thread starts, so a second call made before this
            // search finishes throws instead of starting a second thread.
            if (this.IsSearching)
            {
                throw new Exception("Local search is already in progress");
            }
            this._isCancellationRequested = false;
            this.IsSearching = true;
            this._track = track;
            this._thread = new Thread(new ThreadStart(this.Search));
            this._thread.Start();
        }

        /// <summary>
        /// Request cancellation of the search in progress
        /// </summary>
        public void CancelSearch()
        {
            // The request is ignored when no search runs, and StartSearch resets the flag.
            if (this.IsSearching)
            {
                this._isCancellationRequested = true;
            }
        }

        /// <summary>
        /// Return true, if searching is in progress
        /// </summary>
        public bool IsSearching { get; private set; }

        /// <summary>
        /// Occures when search completed
        /// </summary>
        public event SearchCompletedEventHandler Completed;

        /// <summary>
        /// Occures when search was cancelled
        /// </summary>
        public event EventHandler Cancelled;

        /// <summary>
        /// Occures when an error occured during search
        /// </summary>
        public event EventHandler ErrorOccured;

        /// <summary>
        /// Search function that starts in some thread when you call StartSearch method
        /// </summary>
        private void Search()
        {
            try
            {
                IEnumerable<TrackToken> trackTokens = null;

                // If it's local track - return it
                Uri trackUri;
                // For example, a Url parsed with the scheme file is returned directly, while an
                // http Url or an empty one falls through to the storage lookup.
                if (!string.IsNullOrEmpty(this._track.Url) && Uri.TryCreate(this._track.Url, UriKind.Absolute, out trackUri) && trackUri.Scheme == Uri.UriSchemeFile)
                {
                    trackTokens =
                        new[]
                        {
                            new TrackToken
                            {
                                Url = this._track.Url,
                                Duration = this._track.Duration,
                                ContentProviderId = this._contentProviderID,
                                Rank = 1.0
                            }
                        };
                }

                // Search tracks in the local music storage
                if (trackTokens == null)
                {
                    // Create and Dispose keep the service's reference count paired. If this is the
                    // only holder, Dispose stops the scan and disposes the database. GetTracks
                    // runs inside the using block, and only the projection to TrackToken is
                    // deferred until the tokens are enumerated.
                    using(var searcher = FileSearcherService.Create())
                    {
                        trackTokens =
                            searcher.GetTracks(
                                this._track.RelatedArtist.ArtistName,
                                this._track.RelatedAlbum.AlbumName,
                                this._track.TrackName,
                                new TimeSpan(0, 0, this._track.Duration))
                                .Select(x => new TrackToken
                                {
                                    Url = x.Path,
                                    Duration = (long)x.Duration.TotalSeconds,
                                    ContentProviderId = this._contentProviderID,
                                    Rank = x.Rank
                                });
                    }
                }

                // The flag is checked once, after the lookup, and reset so it cannot affect the
                // next search.
                if (this._isCancellationRequested)
                {
                    this._isCancellationRequested = false;
                    this.IsSearching = false;
                    if (this.Cancelled != null)
                    {
                        this.Cancelled(this, new EventArgs());
                    }
                }
                else
                {
                    this.IsSearching = false;
                    if (this.Completed != null)
                    {
                        this.Completed(this, trackTokens);
                    }
                }
            }
            catch
            {
                this._isCancellationRequested = false;
                this.IsSearching = false;
                if (this.ErrorOccured != null)
                {
                    this.ErrorOccured(this, new EventArgs());
                }
            }
        }

        private Track _track;
        private Thread _thread;
        private object _contentProviderID;
        /// <summary>
        /// Volatile so the search thread sees a value written by CancelSearch on another thread.
        /// </summary>
        private volatile bool _isCancellationRequested;
    }
}
