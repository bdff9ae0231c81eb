/*
 * Builds the history side of the application: a history storage bound to an XML file in the user's
 * application data folder, a controller that ties the storage to the download manager, and search
 * services that read from history. It also carries the search context members; GenreInfoLoader,
 * Suggestor and LastFmAvailabilityChecker are never assigned and stay null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolraVio.Downloader.Logic.Covers;
using SolraVio.Downloader.Logic.History;
using SolraVio.Downloader.Logic.Images;
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.Logic.Suggestions.Base;
using SolraVio.Downloader.UI.Properties;
using SolraVio.Downloader.UI.Search.GenreInfo;
using SolraVio.Downloader.UI.Tools;
using SolraVio.Downloader.Logic.Search.LastFm;

namespace SolraVio.Downloader.UI.Contexts.Default
{
    internal class DefaultHistoryContext : IHistoryContext
    {
        #region Fields
        /// <summary>
        /// Keeps the controller created in InitializeContext referenced by this context.
        /// </summary>
        private HistoryController  _historyController;
        #endregion

        #region Constructors
        public DefaultHistoryContext(IDownloadContext downloadContext)
        {
            // The download manager from this context is required to build the HistoryController.
            if (downloadContext == null)
            {
                throw new ArgumentNullException("downloadContext");
            }

            InitializeContext(downloadContext);
        }
        #endregion

        #region Implementation of ISearchContext
        public IInfoSearchController InfoSearchController { get; private set; }
        public IAlbumCoverValidator CoverValidator { get; private set; }
        public IGenreInfoLoader GenreInfoLoader { get; private set; }
        public ISuggestor Suggestor { get; private set; }
        #endregion

        #region Implementation of IHistoryContext
        public IHistoryStorage HistoryStorage { get; private set; }
        public DirectHistorySearchController DirectHistorySearchController { get; private set; }
        #endregion

        #region Implementation of ISearchContext
        public ServiceAvailabilityChecker LastFmAvailabilityChecker { get; private set; }
        public IVideoIdExtractor VideoIdExtractor { get; private set; }
        #endregion

        #region Methods
        private void InitializeContext(IDownloadContext downloadContext)
        {
            // The storage is created first because the info searcher factory, the controller and
            // the direct search controller all take it.
            HistoryStorage = new HistoryStorage();

            var infoSearcherFactory = new InfoSearcherFactoryHistory(HistoryStorage);
            InfoSearchController = new InfoSearchController(infoSearcherFactory);

            IImage imgUnknownAlbumCover = ImageTools.Instance.CreateImageFromNative(Resources.ImgUnknownAlbumCover);
            CoverValidator = new AlbumCoverValidationManager(imgUnknownAlbumCover, 3);

            _historyController = new HistoryController(HistoryStorage, downloadContext.DownloadManager);
            ((HistoryStorage)HistoryStorage).BindToFile(GetHistoryPath());

            DirectHistorySearchController = new DirectHistorySearchController(HistoryStorage);

            // The first pattern captures the id after watch?v= in an href, with the YouTube host
            // prefix optional; the second captures the videoId value after a "videoRenderer" key.
            // Both captures are lazy, so each stops at the first closing quote.
            var searchPatterns = new List<string>()
            {
                @"href=""(?>https:\/\/www\.youtube\.com)?\/watch\?v=(.*?)""",
                @"""videoRenderer"".+?videoId"":""(.+?)"""
            };

            VideoIdExtractor = new YoutubeSearchMarkupVideoIdExtractor(new YoutubeSearchUrlFormatter(), searchPatterns);
        }

        /// <summary>
        /// Resolves to DownloadsHistory.xml in a YoutubeToMp3Converter subfolder of the current
        /// user's roaming application data folder.
        /// </summary>
        private string GetHistoryPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "YoutubeToMp3Converter", "DownloadsHistory.xml");
        }
        #endregion
    }
}
