/*
 * Looks up YouTube content for one track at a time on a background task and reports the outcome
 * through Completed, Cancelled or ErrorOccured. Tracks that implement IYoutubeUrlTrack go to the
 * direct video-id provider, while other tracks get an optional iTunes standard entry and then
 * entries from the switching provider. Stop only sets a flag that is read after the lookup
 * returns, so the provider calls run to the end and their result is then discarded. IsSearching
 * blocks overlapping starts and is cleared before any event is raised, so handlers may start a new
 * search.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    public class YoutubeContentSearcher : IContentSearcher
    {
        YoutubeContentSearchContext _searchContext;
        ITrack _track;
        CancellationTokenSource _cancellationTokenSource;

        private const int YoutubeEntriesCount = 5;

        /// <summary>
        /// These are passed to the entries provider as the number of entries to return and the
        /// number to process.
        /// </summary>
        private const int YoutubeSortedVideoEntriesForReturn = 3;
        private const int YoutubeSortedVideoEntriesForProcessing = 5;

        public YoutubeContentSearcher(YoutubeContentSearchContext searchContext)
        {
            _searchContext = searchContext;
            IsStandardEntrySearchingEnabled = true;
        }

        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;

        public event EventHandler Cancelled;

        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

        public bool IsStandardEntrySearchingEnabled { get; set; }

        public bool IsSearching { get; private set; }


        public void Start(ITrack track)
        {
            if (track == null) throw new ArgumentNullException("track");
            if (IsSearching) throw new InvalidOperationException("Search is already in progress");

            _cancellationTokenSource = new CancellationTokenSource();
            IsSearching = true;
            _track = track;

            // Exceptions from the lookup are caught inside ObtainContentInfo and reported through
            // ErrorOccured.
            Task.Factory.StartNew(ObtainContentInfo);
        }

        void ObtainContentInfo()
        {
            try
            {
                YoutubeContentInfo resultContentInfo = null;

                var youtubeUrlTrack = _track as IYoutubeUrlTrack;

                resultContentInfo = youtubeUrlTrack == null ?
                    ObtainYoutubeContentInfoFromITrack(_track) :
                    ObtainYoutubeContentInfoFromIYoutubeUrlTrack(youtubeUrlTrack);

                var cancelled = _cancellationTokenSource.IsCancellationRequested;
                IsSearching = false;
                if (cancelled)
                {
                    NotifyCancelled(this);
                    return;
                }
                NotifySearchCompleted(_track, resultContentInfo);
            }
            catch (Exception exception)
            {
                IsSearching = false;
                NotifyErrorOccured(this, exception, _track);
            }
        }

		public void Stop()
        {
            // Before the first Start the token source is null, but the IsSearching check returns
            // first; a repeated Stop does nothing.
            if (!IsSearching || _cancellationTokenSource.IsCancellationRequested) return;
            _cancellationTokenSource.Cancel();
        }

        #region Private

        YoutubeContentInfo ObtainYoutubeContentInfoFromITrack(ITrack track)
        {
            IStandardEntry standardEntry = null;

            // Any failure in this lookup becomes null through ObtainStandardEntry, which leaves
            // Duration at TimeSpan.Zero.
            if (IsStandardEntrySearchingEnabled)
            {
                standardEntry = ObtainStandardEntry();
            }

            var videosCountForReturn = YoutubeSortedVideoEntriesForReturn;
            var videosCountForProcessing = YoutubeSortedVideoEntriesForProcessing;

            YoutubeVideoEntry[] entries = _searchContext.YoutubeVideoEntriesProvider
                .GetEntries(track, videosCountForReturn, videosCountForProcessing);

            // Only null is rejected here; an empty array is passed on as a result.
            if (entries == null)
            {
                throw new YoutubeContentSearcherException("Youtube content not found");
            }

            // Search results get rank 0.4, compared with 0.99 for direct video-id tracks below.
            const double youtubeCommonRank = 0.4;

            return new YoutubeContentInfo("youtube.com",
                youtubeCommonRank,
                0,
                standardEntry != null ? standardEntry.Duration : TimeSpan.Zero,
                standardEntry,
                entries);
        }

        YoutubeContentInfo ObtainYoutubeContentInfoFromIYoutubeUrlTrack(IYoutubeUrlTrack youtubeUrlTrack)
        {
            // Both counts are zero; the direct provider ignores them and returns one entry.
            YoutubeVideoEntry[] entries = _searchContext.YoutubeDirectVideoIdEntriesProvider
                .GetEntries(youtubeUrlTrack, default(int), default(int));

            const double youtubeDirectRank = 0.99;

            return new YoutubeContentInfo("youtube.com",
                youtubeDirectRank,
                0,
                TimeSpan.Zero,
                null,
                entries);
        }

        void NotifySearchCompleted(ITrack track, IContentInfo result)
        {
            EventsHelper.Raise(Completed, this, track, new List<IContentInfo> { result });
        }

        void NotifyErrorOccured(YoutubeContentSearcher youtubeContentSearcher, Exception exception, ITrack track)
        {
            EventsHelper.Raise(ErrorOccured, youtubeContentSearcher, exception, track);
        }

        void NotifyCancelled(YoutubeContentSearcher youtubeContentSearcher)
        {
            // Cancelled is raised with null event arguments.
            EventsHelper.Raise(Cancelled, youtubeContentSearcher, null);
        }

        IStandardEntry ObtainStandardEntry()
        {
            try
            {
                // Reads the _track field, which holds the track passed to the current Start.
                return _searchContext.StandardEntryProvider.GetEntry(_track);
            }
            catch
            {
                return null;
            }
        }

        #endregion
    }
}
