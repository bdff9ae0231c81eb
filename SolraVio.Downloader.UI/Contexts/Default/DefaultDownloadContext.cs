/*
 * Assembles the download side of the application: a download manager that picks a downloader per
 * host, a content load controller that runs searches through an aggregator of content searchers, a
 * download state controller and an album cover downloader. Searcher factories come from
 * GetContentSearcherFactories, which runs once at construction as a check and again each time an
 * aggregator is created, so settings are reread on each creation. YouTube searchers report parsing
 * issues, which are posted as JSON in the background. Construction ends by deleting a temp cache
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Downloader.Logic.Covers;
using SolraVio.Downloader.Logic.Images;
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.UI.Tools;
using SolraVio.Downloader.YoutubeContentSearcher;
using SolraVio.Downloader.Logic.Search.LastFm;
using MyDownloader.Core;
using MyDownloader.Core.Extensions;
using SolraVio.Downloader.UI.Contexts;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using Common.Tools;
using Newtonsoft.Json;

namespace SolraVio.Downloader.UI.Contexts.Default
{
    internal class DefaultDownloadContext : IDownloadContext
    {
        #region Constants
        /// <summary>
        /// Handed to ContentLoadController as its second constructor argument.
        /// </summary>
        private const int ActiveContentSearchersMax = 1;
        #endregion

        #region Fields
        /// <summary>
        /// The settings are read through this reference, so the application context must already
        /// have GlobalContext set when this object is built; otherwise reading SystemSettings
        /// throws a NullReferenceException.
        /// </summary>
        private IApplicationContext _applicationContext;
        #endregion

        #region Constructors
        public DefaultDownloadContext(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;
            InitializeContext();
        }
        #endregion
        #region Implementation of IDownloadContext
        public IDownloadManager DownloadManager { get; private set; }
        public List<IExtension> Extension { get; private set; }
        public IContentLoadController ContentLoadController { get; private set; }
        public IAlbumCoverDownloader AlbumCoverDownloader { get; private set; }
        public DownloadStateController DownloadStateController { get; private set; }
        #endregion
        #region Methods
        private void InitializeContext()
        {
            // The downloader for each download is picked by host key through the map built in
            // CreateDownloaderFactory.
            DownloadManager = new DownloadManager(CreateDownloaderFactory());
            Extension = new List<IExtension> { new MyDownloader.Extension.Protocols.HttpFtpProtocolExtension() };

            IEnumerable<IContentSearcherFactory> contentSearcherFactories = GetContentSearcherFactories();
            // A null list, or one whose first entry is null, aborts construction with
            // ContextInitializationException naming this context.
            if (contentSearcherFactories == null || contentSearcherFactories.FirstOrDefault() == null)
                throw new ContextInitializationException("DefaultDownloadContext","Content searchers not found");

            // The factories checked above are not kept; searchers created through this factory
            // come from CreateContentSearchAggregator, which gathers the factories again, so a
            // changed IsYoutubeContentEnabled value applies to later creations.
            var contentSearcherFactory = new ContentSearcherDelegatedFactory(CreateContentSearchAggregator);

            // The controller is switched on as soon as it is created.
            ContentLoadController = new ContentLoadController(contentSearcherFactory, ActiveContentSearchersMax) { IsEnabled = true };

            DownloadStateController = new DownloadStateController();

            // Covers are requested at 250 by 250.
            AlbumCoverDownloader = new AlbumLargeCoverDownloader(new ImageSize(250, 250));

            // Runs on every start and recursively removes YoutubeToMp3ConverterTemp from the temp
            // folder. A locked file leaves the folder in place without failing construction.
            ClearCacheFolder();
        }
        /// <summary>
        /// Returns the factories in a fixed order: the YouTube factory first when enabled, then the
        /// Last.fm factory in every case. A null IsYoutubeContentEnabled counts as enabled, so
        /// YouTube is left out only when the setting is explicitly false; for example null gives
        /// two factories, and false gives one.
        /// </summary>
        private IEnumerable<IContentSearcherFactory> GetContentSearcherFactories()
        {
            var contextSearcherFactories = new List<IContentSearcherFactory>();

            bool isYoutubeSearchEnabled = _applicationContext.GlobalContext.SystemSettings.IsYoutubeContentEnabled ?? true;

            if(isYoutubeSearchEnabled)
            {
                contextSearcherFactories.Add(InitializeYoutubeContentSearcherFactory());
            }
            // The Last.fm searcher is built over a default YouTube search context with fresh
            // settings.
            contextSearcherFactories.Add(new ContentSearcherDelegatedFactory(() => new LastFmContentSearcher(YoutubeContentSearchContext.CreateDefault(new ContextSearchSettings()))));

            return contextSearcherFactories;
        }

        private IContentSearcher CreateContentSearchAggregator()
        {
            // Each call builds new factories and new searchers, so separate aggregators share no
            // searcher instances.
            return new ContentSearchAggregator(CreateContentSearchers());
        }

        private IEnumerable<IContentSearcher> CreateContentSearchers()
        {
            var contentSearchers = new List<IContentSearcher>();

            foreach (IContentSearcherFactory factory in GetContentSearcherFactories())
            {
                contentSearchers.Add(factory.Create());
            }

            return contentSearchers;
        }

        /// <summary>
        /// Each Create call yields a new context and searcher, and the handler is attached to that
        /// context, so every searcher reports its own parsing issues through
        /// HandleParsingIssueOccured.
        /// </summary>
        private IContentSearcherFactory InitializeYoutubeContentSearcherFactory()
        {
            return new ContentSearcherDelegatedFactory(() =>
            {
                var context = YoutubeContentSearchContext.CreateDefault(new ContextSearchSettings());
                context.ParsingIssueOccured += HandleParsingIssueOccured;

                // Standard entry searching is turned off on every searcher built here.
                return new YoutubeContentSearcher.YoutubeContentSearcher(context) {IsStandardEntrySearchingEnabled = false};
            });
        }

        /// <summary>
        /// Posts JSON such as {"url":"...","country":"...","type":"&lt;enum
        /// name&gt;","product_name":"FYB","product_version":"..."}. The post runs on a pool
        /// thread, so the raising thread does not wait, and a failed request is ignored.
        /// </summary>
        private void HandleParsingIssueOccured(Uri uri, YoutubeIssueTypes youtubeIssueTypes)
        {
            // Only AggregateException, which .Result raises when the post fails, is caught here;
            // any other exception ends the pool task.
            Task.Run(() =>
            {
                try
                {
                    using(var client = new HttpClient())
                    {
                        var parsingIssue = new YoutubeParsingIssue
                        {
                            Url = uri.AbsoluteUri,
                            Country = GeoIpDataGetter.Instance.CurrentCountry,
                            Type = youtubeIssueTypes.ToString(),
                            ProductName = "FYB",
                            ProductVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        };

                        var stringContent =
                            new StringContent(JsonConvert.SerializeObject(parsingIssue), Encoding.UTF8, "application/json");
                        // The response is not inspected, so a non-success status is ignored as
                        // well.
                        var response = client.PostAsync("https://analytics.vendor.example/api/v2.0/diagnostics/youtube", stringContent).Result;
                    }
                }
                catch (AggregateException)
                {
                }
            });
        }

        /// <summary>
        /// Maps host keys to downloader constructors: vk.com uses the plain downloader, and
        /// youtube.com a YouTube downloader with its own download context. DownloaderFactory does
        /// the lookup.
        /// </summary>
        private IDownloaderFactory CreateDownloaderFactory()
        {
            var downloaderPerContentFactories = new Dictionary<string, Func<Download, IContentDownloader>>
                                                    {
                                                        {
                                                            "vk.com", 
                                                            (downloadInfo) =>
                                                            new MyDownloader.Core.Downloader(downloadInfo)
                                                        },
                                                        {
                                                            "youtube.com", 
                                                            (downloadInfo) =>
                                                                {
                                                                    YoutubeContentDownloadContext context = null;
                                                                    // A new context object is created for every YouTube
                                                                    // download.
                                                                    context = YoutubeContentDownloadContext.Create(typeof(RemoteMp4AudioExtractor), typeof(FirstTrackSelector), false, 5);
                                                                    return new YoutubeContentDownloader(downloadInfo, context);
                                                                }
                                                        }
                                                    };

            return new DownloaderFactory(downloaderPerContentFactories);
        }

        /// <summary>
        /// IOException and UnauthorizedAccessException from the recursive delete are both
        /// swallowed, so a protected file also leaves the folder behind, possibly already partly
        /// emptied.
        /// </summary>
        private void ClearCacheFolder()
        {
            string cacheDirPath = Path.Combine(Path.GetTempPath(), "YoutubeToMp3ConverterTemp");
            if (Directory.Exists(cacheDirPath))
            {
                try
                {
                    Directory.Delete(cacheDirPath, true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        #endregion
    }
    /// <summary>
    /// The JsonProperty attributes fix the posted key names, so renaming these properties does not
    /// change the JSON.
    /// </summary>
    public class YoutubeParsingIssue
    {
        [JsonProperty("url")]
        public string Url { get; set; }
        [JsonProperty("country")]
        public string Country { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("product_name")]
        public string ProductName { get; set; }
        [JsonProperty("product_version")]
        public string ProductVersion { get; set; }
    }
}
