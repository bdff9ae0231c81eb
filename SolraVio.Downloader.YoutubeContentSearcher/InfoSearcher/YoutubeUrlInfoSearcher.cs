/*
 * Adapts a single YouTube video id to the info-searcher interface as a restartable asynchronous
 * task. Initialize stores the query as the video id and hands back an empty result object. Start
 * runs the task, whose DoWork builds a YoutubeUrlTrack, lets the track info provider fill it and
 * adds it to that same result object. Completed fires after the base completion handling, and
 * Initialize must be called before Start, since DoWork writes into the result object that
 * Initialize creates.
 */
using SolraVio.Downloader.Logic.Threading.AsyncTasks;
using SolraVio.Downloader.PluginCommons;
using System;
using System.Collections.Generic;
using System.Threading;

namespace SolraVio.Downloader.YoutubeContentSearcher.InfoSearcher
{
    public class YoutubeUrlInfoSearcher : BaseRestartableAsyncTask, IInfoSearcher
    {
        #region Fields

        private readonly IYoutubeUrlTrackInfoProvider _youtubeUrlTrackInfoProvider;

        private string _videoId;

        private Downloader.InfoSearch.SearchResult _searchResult;

        #endregion

        #region Constructors

        public YoutubeUrlInfoSearcher(IYoutubeUrlTrackInfoProvider youtubeUrlTrackInfoProvider)
            : base(default(CancellationToken))
        {
            _youtubeUrlTrackInfoProvider = youtubeUrlTrackInfoProvider;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The query is taken as the video id without parsing; previousSearchResult is ignored, and
        /// each call replaces the result object.
        /// </summary>
        public ISearchResult Initialize(string query, ISearchResult previousSearchResult = null)
        {
            _videoId = query;
            _searchResult = new Downloader.InfoSearch.SearchResult();

            return _searchResult;
        }

        /// <summary>
        /// Album and typed searches are not supported by this searcher.
        /// </summary>
        public ISearchResult Initialize(string artist, string album, IEnumerable<ITrack> currentAlbumTracks)
        {
            throw new NotSupportedException();
        }

        public ISearchResult Initialize(string artist, SearchType searchType, ISearchResult previousSearchResult = null)
        {
            throw new NotSupportedException();
        }

        public void Start()
        {
            Execute();
        }

        public void Stop()
        {
            Cancel();
        }

        #endregion

        #region Properties

        public bool IsSearching
        {
            get { return IsWorking; }
        }
        #endregion

        #region Events

        public event EventHandler<Downloader.PluginCommons.InfoSearcherCompletedEventArgs> Completed;

        protected override void OnCompleted()
        {
            base.OnCompleted();

            Miscellaneous.Tools.EventsHelper.Raise(Completed, this, new InfoSearcherCompletedEventArgs(false));
        }

        #endregion

        #region BaseAsyncTask

        /// <summary>
        /// An empty id throws before any work is done. The provider runs synchronously on this
        /// task's token, and the track is added to the results only if the provider returns without
        /// throwing.
        /// </summary>
        protected override void DoWork(CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(_videoId))
            {
                throw new ApplicationException("Invalid youtube query");
            }

            var track = new YoutubeUrlTrack();
            track.VideoId = _videoId;

            _youtubeUrlTrackInfoProvider.Track = track;
            _youtubeUrlTrackInfoProvider.Execute(cancellationToken);
            _searchResult.Results.Add(track);
        }

        #endregion
    }
}
