/*
 * Produces a merged, capped hint list by running two inner suggestors one after the other on the
 * worker thread and waiting for each to finish. The first inner suggestor gets the user query, and
 * its first artist-only hint, if any, becomes the query for the second. Inner runs report through
 * their Completed, Cancelled and ErrorOccurred events, which set three shared reset events and
 * store any error; DoWork blocks on these. Afterwards albums are dropped and near-duplicate tracks
 * removed. Up to ten hints are then added on the GUI thread: artists first, then tracks, then
 * tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolraVio.Downloader.Logic.Suggestions.Base;
using SolraVio.Downloader.Logic.Threading;
using SolraVio.Downloader.PluginCommons;
using SimMetrics.Net.API;
using SimMetrics.Net.Metric;

namespace SolraVio.Downloader.Logic.Suggestions.LastFm {
    public class LastFmImprovedByYoutubeSuggestor : BaseSuggestor {
        /// <summary>
        /// Two tracks count as duplicates only when both the artist score and the track score
        /// exceed this value on the metric's 0–1 scale.
        /// </summary>
        private const double SimilarityTreshold = 0.79;
        private const int MaxSuggestionsCount = 10;

        private readonly AbstractStringMetric _levensteinMetric;

        private ISuggestor _lastFmSuggestor;
        private ISuggestor _youTubeSuggestor;

        /// <summary>
        /// Manual-reset events stay signalled until they are reset. ResetEventsState must therefore
        /// run before each inner run, or a stale signal from the earlier stage would end the next
        /// wait at once.
        /// </summary>
        private ManualResetEvent _suggestorCompleted;
        private ManualResetEvent _suggestorCancelled;
        private ManualResetEvent _suggestorErrorOccurred;
        /// <summary>
        /// Written by the error handler before the error event is set, then rethrown on the worker
        /// thread by WaitForSuggestorCompleted.
        /// </summary>
        private Exception _suggestorException;

        public LastFmImprovedByYoutubeSuggestor(ISuggestor lastFmSuggestor, ISuggestor youTubeSuggestor) {
            if (lastFmSuggestor == null) {
                throw new ArgumentNullException("lastFmSuggestor");
            }

            if (youTubeSuggestor == null) {
                throw new ArgumentNullException("youTubeSuggestor");
            }

            _suggestorCompleted = new ManualResetEvent(false);
            _suggestorCancelled = new ManualResetEvent(false);
            _suggestorErrorOccurred = new ManualResetEvent(false);

            _levensteinMetric = new Levenstein();

            _lastFmSuggestor = lastFmSuggestor;
            _lastFmSuggestor.Completed += OnSuggestorCompleted;
            _lastFmSuggestor.Cancelled += OnSuggestorCancelled;
            _lastFmSuggestor.ErrorOccurred += OnSuggestorErrorOccurred;

            _youTubeSuggestor = youTubeSuggestor;
            _youTubeSuggestor.Completed += OnSuggestorCompleted;
            _youTubeSuggestor.Cancelled += OnSuggestorCancelled;
            _youTubeSuggestor.ErrorOccurred += OnSuggestorErrorOccurred;
        }

        /// <summary>
        /// Handlers are removed before the reset events are disposed, so a late inner event cannot
        /// call Set on a disposed handle.
        /// </summary>
        public override void Dispose() {
            if (WasDisposed) {
                return;
            }

            if (_youTubeSuggestor != null) {
                _youTubeSuggestor.ErrorOccurred -= OnSuggestorErrorOccurred;
                _youTubeSuggestor.Cancelled -= OnSuggestorCancelled;
                _youTubeSuggestor.Completed -= OnSuggestorCompleted;
                _youTubeSuggestor = null;
            }

            if (_lastFmSuggestor != null) {
                _lastFmSuggestor.ErrorOccurred -= OnSuggestorErrorOccurred;
                _lastFmSuggestor.Cancelled -= OnSuggestorCancelled;
                _lastFmSuggestor.Completed -= OnSuggestorCompleted;
                _lastFmSuggestor = null;
            }

            if (_suggestorErrorOccurred != null) {
                _suggestorErrorOccurred.Dispose();
                _suggestorErrorOccurred = null;
            }

            if (_suggestorCancelled != null) {
                _suggestorCancelled.Dispose();
                _suggestorCancelled = null;
            }

            if (_suggestorCompleted != null) {
                _suggestorCompleted.Dispose();
                _suggestorCompleted = null;
            }

            base.Dispose();
        }

        protected override void DoWork(CancellationToken cancellationToken) {
            // The list is cleared before the query check, so an empty query completes with an
            // empty list.
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(Suggestions.Clear);
            if (string.IsNullOrEmpty(Query)) {
                return;
            }

            ResetEventsState();
            _lastFmSuggestor.UpdateSuggestions(Query);
            // A false result only comes from cancellation. The inner run is cancelled and awaited
            // before this run ends as cancelled.
            if (!WaitForSuggestorCompleted(cancellationToken)) {
                CancelSuggestor(_lastFmSuggestor);
                cancellationToken.ThrowIfCancellationRequested();
            }

            ResetEventsState();
            var youTubeSuggestorQuery = BuildYoutubeSuggestorQuery(_lastFmSuggestor.Suggestions);
            _youTubeSuggestor.UpdateSuggestions(youTubeSuggestorQuery);
            if (!WaitForSuggestorCompleted(cancellationToken)) {
                CancelSuggestor(_youTubeSuggestor);
                cancellationToken.ThrowIfCancellationRequested();
            }

            PrepareAndSetupResult();
        }

        private bool WaitForSuggestorCompleted(CancellationToken cancellationToken) {
            var events = new WaitHandle[] {
                    cancellationToken.WaitHandle,
                    _suggestorCompleted,
                    _suggestorErrorOccurred
            };

            // Cancellation is checked again after the wait. A token cancelled just after the inner
            // run signalled completion still ends this run as cancelled.
            int index = WaitHandle.WaitAny(events);

            if (cancellationToken.IsCancellationRequested) {
                return false;
            }

            if (index == 0) {
                return false;
            }

            if (index == 1) {
                return true;
            }

            // Index 2 means the inner suggestor reported an error. Its exception is rethrown, and
            // the base class reports it through this suggestor's ErrorOccurred.
            throw _suggestorException;
        }

        private void CancelSuggestor(ISuggestor suggestor) {
            var events = new WaitHandle[] {
                    _suggestorCompleted,
                    _suggestorCancelled,
                    _suggestorErrorOccurred
            };

            suggestor.Cancel();
            // Waits for whichever end event the inner suggestor raises after Cancel, so it has
            // settled before the shared events are reset for the next stage.
            WaitHandle.WaitAny(events);
        }

        private string BuildYoutubeSuggestorQuery(IEnumerable<Suggestion> lastFmSuggestions) {
            // Example: for the hints [track 'X — Y', artist 'X'], the second query is 'X'. With no
            // artist-only hint, the original query is reused.
            var artist = lastFmSuggestions.FirstOrDefault(x => x.CheckIsArtist());
            return artist == null ? Query : artist.Artist;
        }

        private void PrepareAndSetupResult() {
            var suggestions = new List<Suggestion>(_lastFmSuggestor.Suggestions);
            suggestions.AddRange(_youTubeSuggestor.Suggestions);

            var artists = new List<Suggestion>();
            var tracks = new List<Suggestion>();
            var tags = new List<Suggestion>();

            // Album hints are skipped, and a track is kept only if no kept track is similar to it.
            // Tags and all remaining hints go to their own lists without deduplication. Hints from
            // the first suggestor come before those from the second.
            foreach (var suggestion in suggestions) {
                if (suggestion.CheckIsAlbum()) {
                    continue;
                }

                if (suggestion.CheckIsTrack()) {
                    if (!tracks.Any(x => CheckIsTrackSuggestionsSimilar(x, suggestion))) {
                        tracks.Add(suggestion);
                    }

                    continue;
                }

                if (suggestion.CheckIsTag()) {
                    tags.Add(suggestion);
                    continue;
                }

                artists.Add(suggestion);
            }

            SetupResults(artists, tracks, tags);
        }

        private void SetupResults(IEnumerable<Suggestion> artists, IEnumerable<Suggestion> tracks, IEnumerable<Suggestion> tags) {
            // The cap of ten applies across all three lists. With seven artists and five tracks,
            // all artists and the first three tracks are shown, and no tags.
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() => {
                foreach (var item in artists) {
                    Suggestions.Add(item);
                    if (Suggestions.Count == MaxSuggestionsCount) {
                        return;
                    }
                }

                foreach (var item in tracks) {
                    Suggestions.Add(item);
                    if (Suggestions.Count == MaxSuggestionsCount) {
                        return;
                    }
                }

                foreach (var item in tags) {
                    Suggestions.Add(item);
                    if (Suggestions.Count == MaxSuggestionsCount) {
                        return;
                    }
                }
            });
        }

        private void ResetEventsState() {
            _suggestorCompleted.Reset();
            _suggestorCancelled.Reset();
            _suggestorErrorOccurred.Reset();
        }

        /// <summary>
        /// Both scores must pass the threshold, so tracks with the same title but clearly different
        /// artist names stay as separate hints.
        /// </summary>
        private bool CheckIsTrackSuggestionsSimilar(Suggestion first, Suggestion second) {
            return _levensteinMetric.GetSimilarity(first.Artist, second.Artist) > SimilarityTreshold &&
                    _levensteinMetric.GetSimilarity(first.Track, second.Track) > SimilarityTreshold;
        }

        private void OnSuggestorCompleted(object sender, EventArgs eventArgs) {
            _suggestorCompleted.Set();
        }

        private void OnSuggestorCancelled(object sender, EventArgs eventArgs) {
            _suggestorCancelled.Set();
        }

        /// <summary>
        /// The exception is stored before the event is set, so the waiting thread finds it as soon
        /// as its wait returns.
        /// </summary>
        private void OnSuggestorErrorOccurred(object sender, ErrorOccurredEventArgs errorOccurredEventArgs) {
            _suggestorException = errorOccurredEventArgs.Exception;
            _suggestorErrorOccurred.Set();
        }
    }
}
