/*
 * Builds the search services for the main UI: an info search controller whose searchers come from
 * a factory given the application context, a cover validator seeded with the unknown-cover image,
 * a genre info loader, a suggestor combining Last.fm and YouTube suggestions, a Last.fm
 * availability checker and a YouTube video id extractor. All are created once in the constructor
 * and exposed read-only.
 */
using System.Collections.Generic;
using SolraVio.Downloader.Logic.Covers;
using SolraVio.Downloader.Logic.Images;
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.Logic.Suggestions.Base;
using SolraVio.Downloader.Logic.Suggestions.LastFm;
using SolraVio.Downloader.Logic.Suggestions.Youtube;
using SolraVio.Downloader.UI.Properties;
using SolraVio.Downloader.UI.Search;
using SolraVio.Downloader.UI.Search.GenreInfo;
using SolraVio.Downloader.UI.Sharing;
using SolraVio.Downloader.UI.Tools;
using SolraVio.Downloader.Logic.Search.LastFm;

namespace SolraVio.Downloader.UI.Contexts.Default
{
    internal class DefaultSearchContext : ISearchContext
    {
        #region Constants
        /// <summary>
        /// Handed to GenreInfoLoader at construction.
        /// </summary>
        private const int MaxGenresTopArtists = 100;
        #endregion
        #region Fields
        /// <summary>
        /// Passed to the info searcher factory while the application context is still being built:
        /// GlobalContext is set by then, but the download, playback and history contexts are not
        /// yet.
        /// </summary>
        private readonly IApplicationContext _applicationContext;
        #endregion
        #region Constructors
        public DefaultSearchContext(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;
            InitializeContext();
        }

        #endregion
        #region Implementation of ISearchContext
        public IInfoSearchController InfoSearchController { get; private set; }
        public IAlbumCoverValidator CoverValidator { get; private set; }
        public IGenreInfoLoader GenreInfoLoader { get; private set; }
        public ISuggestor Suggestor { get; private set; }
        public ServiceAvailabilityChecker LastFmAvailabilityChecker { get; private set; }
        public IVideoIdExtractor VideoIdExtractor { get; private set; }
        #endregion
        #region Methods
        private void InitializeContext()
        {
            var infoSearcherFactory = new InfoSearcherContextDependedFactory(_applicationContext);
            InfoSearchController = new InfoSearchController(infoSearcherFactory);

            IImage imgUnknownAlbumCover = ImageTools.Instance.CreateImageFromNative(Resources.ImgUnknownAlbumCover);
            CoverValidator = new AlbumCoverValidationManager(imgUnknownAlbumCover, 3);

            GenreInfoLoader = new GenreInfoLoader(MaxGenresTopArtists);
            var lastFmSuggester = new LastFmSuggestor();
            var youtubeSuggestor = new YoutubeSuggestor();
            Suggestor = new LastFmImprovedByYoutubeSuggestor(lastFmSuggester, youtubeSuggestor);

            // The checker is given the Last.fm web service host name.
            LastFmAvailabilityChecker = new ServiceAvailabilityChecker("ws.audioscrobbler.com");

            // These are the same patterns the history context uses.
            var searchPatterns = new List<string>()
            {
                @"href=""(?>https:\/\/www\.youtube\.com)?\/watch\?v=(.*?)""",
                @"""videoRenderer"".+?videoId"":""(.+?)"""
            };

            VideoIdExtractor = new YoutubeSearchMarkupVideoIdExtractor(new YoutubeSearchUrlFormatter(), searchPatterns);
        }
        #endregion
    }
}
