/*
 * Drives the downloader's view models end to end against the shared web server. The tests cover
 * searches by text, URL, suggestion and tag, paging, back and forward, album details, failing
 * hosts, genres, download history, sharing texts and links, registry-backed settings and the
 * closing message. Each test builds its own application context on a fresh registry key and temp
 * folder. Main-thread calls run inline, while code that uses GuiThreadDispatcher runs on a real
 * WPF dispatcher thread. Asynchronous results are awaited with the polling WaitFor, which has a 20
 * s bound. Analytics hits are read back from the server, filtered by a client id unique to each
 * test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Threading;
using GAnalytics.Common;
using GAnalytics.GAnalytics;
using GAnalytics.Parameters;
using Microsoft.Win32;
using SolraVio.Downloader.Logic.Enums;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Threading;
using SolraVio.Downloader.SCollector.GoogleAnalytics;
using SolraVio.Downloader.UI;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Contexts.Default;
using SolraVio.Downloader.UI.LanguageManager;
using SolraVio.Downloader.UI.Search;
using SolraVio.Downloader.UI.Settings;
using SolraVio.Downloader.UI.Sharing;
using SolraVio.Downloader.UI.Tools;
using SolraVio.Downloader.UI.ViewModels;
using SolraVio.Miscellaneous.Tools;
using WebServices;
using Xunit;
using NativeTrack = SolraVio.Downloader.InfoSearch.Models.Track;

namespace SolraVio.Tests
{
    /// <summary>
    /// Runs alone: the download context it builds clears the shared temp folder, the exit message
    /// reaches every view model, and the history file is found through XDG_CONFIG_HOME.
    /// </summary>
    [CollectionDefinition("SearchJobs", DisableParallelization = true)]
    public class SearchJobsCollection
    {
    }

    /// <summary>
    /// The constructor saves XDG_CONFIG_HOME and the UI culture so that Dispose can restore them
    /// after each test.
    /// </summary>
    [Collection("SearchJobs")]
    public class SearchJobsTests : IDisposable
    {
        #region The program's joins with the outside stood in

        /// <summary>
        /// Runs each action at once on the calling thread.
        /// </summary>
        private class SyncDispatcher : IDispatcher
        {
            /// <summary>
            /// Running the action inline makes a main-thread update visible before the call
            /// returns, so no message loop has to be pumped.
            /// </summary>
            public void BeginInvoke(Action action)
            {
                action();
            }
        }

        /// <summary>
        /// The parts DefaultGlobalContext builds, on registry keys of the test's own and with a
        /// synchronous dispatcher.
        /// </summary>
        private class TestGlobalContext : IGlobalContext
        {
            public TestGlobalContext(string registryPath)
            {
                UserSettings = new UserSettings(registryPath + @"\UserSettings");
                SystemSettings = new SystemSettings(registryPath + @"\SystemSettings", registryPath + @"\Licence");
                MainDispatcher = new SyncDispatcher();
                // TranslationManager.Instance is one object for the whole process, so this
                // provider is set for every test, and the context hands out that same instance.
                TranslationManager.Instance.TranslationProvider = new ResxTranslationProvider(SolraVio_Downloader_UI.ResourceManager);
                TranslationManager = TranslationManager.Instance;
                ColorThemeManager = new ColorThemeManager();
            }

            public IUserSettings UserSettings { get; private set; }
            public ISystemSettings SystemSettings { get; private set; }
            public IDispatcher MainDispatcher { get; private set; }
            public TranslationManager TranslationManager { get; private set; }
            public ColorThemeManager ColorThemeManager { get; private set; }
        }

        /// <summary>
        /// The contexts in the order DefaultApplicationContext builds them.
        /// </summary>
        private class TestApplicationContext : IApplicationContext
        {
            public TestApplicationContext(string registryPath)
            {
                // DefaultSearchContext and DefaultDownloadContext receive this context while it is
                // still being built, so they can see only what was assigned before them. Playback
                // and history take parts of the download context, so they must come after it.
                GlobalContext = new TestGlobalContext(registryPath);
                SearchContext = new DefaultSearchContext(this);
                DownloadContext = new DefaultDownloadContext(this);
                PlaybackContext = new DefaultPlaybackContext(DownloadContext.ContentLoadController);
                HistoryContext = new DefaultHistoryContext(DownloadContext);
            }

            public IGlobalContext GlobalContext { get; private set; }
            public ISearchContext SearchContext { get; private set; }
            public IDownloadContext DownloadContext { get; private set; }
            public IPlaybackContext PlaybackContext { get; private set; }
            public IHistoryContext HistoryContext { get; private set; }

            public void Dispose()
            {
                // Only the playback context is disposed here; the registry key and folder are
                // removed by the test class.
                PlaybackContext.Dispose();
            }
        }

        /// <summary>
        /// 20 s in milliseconds, shared by WaitFor and the start of the interface thread.
        /// </summary>
        private const int Timeout = 20000;
        /// <summary>
        /// Static, so that the one interface thread is started once even when test instances are
        /// built concurrently.
        /// </summary>
        private static readonly object GuiThreadLock = new object();

        /// <summary>
        /// A fresh key under the current user's hive for each test; Dispose deletes its whole tree.
        /// </summary>
        private readonly string _registryPath = @"SOFTWARE\SolraVio.Tests\" + Guid.NewGuid().ToString("N");
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "searchjobs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The hits sent for this test are found on the shared server by this client id.
        /// </summary>
        private readonly string _clientId = Guid.NewGuid().ToString();
        private readonly string _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly CultureInfo _language = Thread.CurrentThread.CurrentUICulture;
        private readonly WebServer _server = WebServer.Shared;
        private readonly TestApplicationContext _context;
        private readonly IBoomAnalyticsSender _analytics;

        public SearchJobsTests()
        {
            StartGuiThread();
            // The history context keeps its file in the application data folder: one per test.
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
            _context = new TestApplicationContext(_registryPath);
            // The collector is always enabled by its predicate and has no extra per-event
            // parameters; AnalyticsEvents reads its hits back from the server.
            _analytics = new BoomAnalyticsSender(SessionedGAnalyticsCollector.Create("UA-00000000-0", _clientId, "YoutubeToMp3", "1.0",
                () => true, new Dictionary<ApplicationEvents, Func<IParameter>>()));
        }

        public void Dispose()
        {
            // The context is disposed before its folder is deleted. The UI culture is restored
            // because a language switch in a test can change it.
            _context.Dispose();
            Thread.CurrentThread.CurrentUICulture = _language;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
            // Passing false tolerates a test that never wrote a setting, so the key was never
            // created.
            Registry.CurrentUser.DeleteSubKeyTree(_registryPath, false);
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The search view model as MainViewModel builds it.
        /// </summary>
        private SearchViewModel NewSearchViewModel()
        {
            // Each search view model gets a new HistoryViewModel of its own.
            return new SearchViewModel(_context, _context.SearchContext, new HistoryViewModel(_context, _analytics), _analytics);
        }

        /// <summary>
        /// What the search button of MainView does.
        /// </summary>
        private static void Search(SearchViewModel search, string text)
        {
            search.SearchText = text;
            // The statistics say the search came from the search button with a typed string; the
            // analytics event "Search/SearchButtonClick" is checked from this.
            search.SearchCommand.Execute(new SearchStatisticsInfo(StartedBy.SearchButtonClick, search.SearchText, ItWas.UserString, false));
            WaitFor(() => !search.IsSearching);
        }

        private List<string> AnalyticsEvents()
        {
            // Waiting for the sender to finish first makes hits still in flight count; each hit
            // becomes "category/action" from its ec and ea fields.
            GAnalyticsWaiter.Instance.WaitWorkCompleted();
            return AnalyticsCollectService.Hits(_server).Where(h => h["cid"] == _clientId).Select(h => h["ec"] + "/" + h["ea"]).ToList();
        }

        #endregion

        #region Search

        [Fact]
        public void SearchByTextShowsTheFoundAlbumsAndTracks()
        {
            var search = NewSearchViewModel();

            Search(search, "neon rain");

            var album = Assert.Single(search.SearchResultViewModel.Albums);
            Assert.Equal("Nova Lights", album.ArtistName);
            // The album's year is added in parentheses after its name.
            Assert.Equal("Midnight Circuit (2011)", album.AlbumNameAndYear);
            var track = Assert.Single(album.Tracks);
            Assert.Equal("Neon Rain", track.Name);
            Assert.Equal(TimeSpan.FromSeconds(5), track.Duration);
            Assert.Contains("Search/SearchButtonClick", AnalyticsEvents());
        }

        [Fact]
        public void SearchWithoutMatchShowsNothingAndSendsNothingFound()
        {
            var search = NewSearchViewModel();

            Search(search, "zzqx");

            Assert.Empty(search.SearchResultViewModel.Albums);
            // When nothing is found, the typed text itself becomes the event's action.
            Assert.Contains("Search nothing found/zzqx", AnalyticsEvents());
        }

        [Fact]
        public void SearchByYoutubeUrlShowsTheVideosTrack()
        {
            var search = NewSearchViewModel();

            Search(search, "https://www.youtube.com/watch?v=NvLneonRain");

            // The provider names the site as the artist and finds the title on Last.fm.
            var album = Assert.Single(search.SearchResultViewModel.Albums);
            Assert.Equal("www.youtube.com", album.ArtistName);
            var track = Assert.Single(album.Tracks);
            Assert.Equal("Neon Rain", track.Name);
            Assert.Equal(TimeSpan.FromSeconds(5), track.Duration);
        }

        [Fact]
        public void ScrolledToTheEndTheSearchContinuesWithNewAlbumsOnly()
        {
            var search = NewSearchViewModel();
            Search(search, "copper tide");
            var results = search.SearchResultViewModel;
            // The first page holds two albums and shows that more can be loaded.
            Assert.Equal(new[] { "Low Lanterns", "Salt Roads" }, results.Albums.Select(a => a.AlbumName));
            Assert.True(results.CanContinueSearch);

            // Setting this flag, as scrolling to the end does, starts the continuation.
            results.IsNeedContinueSearching = true;

            WaitFor(() => !results.CanContinueSearch);
            Assert.Equal(new[] { "Low Lanterns", "Salt Roads", "Ferry at Dawn" }, results.Albums.Select(a => a.AlbumName));
            // The earlier albums keep their places and track counts, and only the new album is
            // appended.
            Assert.Equal(new[] { 6, 4, 2 }, results.Albums.Select(a => a.Tracks.Count));
        }

        [Fact]
        public void SuggestionsComeWhileTypingAndAnArtistSuggestionSearchesItsTopTracks()
        {
            var search = NewSearchViewModel();

            // The suggestion command must run on the interface thread.
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() => search.SuggestCommand.Execute("nova"));

            // The suggestions change on the interface thread, so they are read there.
            WaitFor(() => OnGui(() => search.SuggestionViewModels.Count == 6));
            // The list is copied on the interface thread, so the asserts below do not read a
            // collection that thread may change.
            var texts = OnGui(() => search.SuggestionViewModels.Select(s => s.Text).ToList());
            Assert.Equal("Nova Lights", texts[0]);
            Assert.Contains("Nova Lights - Neon Rain", texts);
            Assert.Contains("Nova Lights - Paper Satellites (Live)", texts); // a YouTube title
            var artist = OnGui(() => search.SuggestionViewModels.First(s => s.HasArtistOnly));
            Assert.Equal("Nova Lights", artist.Text);
            // What MainView does when a suggestion is picked.
            search.SearchText = artist.Text;
            // HasArtistOnly is passed as true, so the search asks for the artist's top tracks: two
            // albums with four tracks in all.
            search.SearchCommand.Execute(new SearchStatisticsInfo(StartedBy.SuggestionClick, search.SearchText, ItWas.Suggestion, artist.HasArtistOnly));
            WaitFor(() => !search.IsSearching);
            Assert.Equal(new[] { "Midnight Circuit", "Daybreak Static" }, search.SearchResultViewModel.Albums.Select(a => a.AlbumName));
            Assert.Equal(4, search.SearchResultViewModel.Albums.Sum(a => a.Tracks.Count));
        }

        [Fact]
        public void ATagSuggestionSearchesTheTagsTopTracks()
        {
            var search = NewSearchViewModel();

            // The leading "#" marks the text as a tag.
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() => search.SuggestCommand.Execute("#jazz"));

            WaitFor(() => OnGui(() => search.SuggestionViewModels.Any(s => s.Text == "#jazz")));
            var tag = OnGui(() => search.SuggestionViewModels.First(s => s.Text == "#jazz"));
            // What MainView does when a suggestion is picked.
            search.SearchText = tag.Text;
            search.SearchCommand.Execute(new SearchStatisticsInfo(StartedBy.SuggestionClick, search.SearchText, ItWas.Suggestion, tag.HasArtistOnly));
            WaitFor(() => !search.IsSearching);
            Assert.Equal("Late Tram", search.SearchResultViewModel.Albums.Single().Tracks.Single().Name);
        }

        [Fact]
        public void BackAndForwardRestoreEarlierSearchesAndClearingEmptiesTheResults()
        {
            var search = NewSearchViewModel();
            Search(search, "neon rain");
            Thread.Sleep(1100); // searches less than a second apart are dropped
            Search(search, "quarry song");
            // This is true only because the two searches were more than a second apart.
            Assert.True(search.HasPreviousSearch);

            Thread.Sleep(1100);
            // Back restores both the text and the results of the first search and enables forward.
            search.PreviousSearchCommand.Execute(null);
            WaitFor(() => !search.IsSearching);
            Assert.Equal("neon rain", search.SearchText);
            Assert.Equal("Neon Rain", search.SearchResultViewModel.Albums.Single().Tracks.Single().Name);
            Assert.True(search.HasNextSearch);

            Thread.Sleep(1100);
            search.NextSearchCommand.Execute(null);
            WaitFor(() => !search.IsSearching);
            // The restored results are named by the service with capitals, while SearchText keeps
            // the typed lower case.
            Assert.Equal("Quarry Song", search.SearchResultViewModel.Albums.Single().Tracks.Single().Name);
            Assert.False(search.HasNextSearch);

            // Clearing empties the text and results but keeps the history: back then returns the
            // search shown before the clear.
            search.ClearAllChunksCommand.Execute(null);
            Assert.Equal(string.Empty, search.SearchText);
            Assert.Empty(search.SearchResultViewModel.Albums);
            Thread.Sleep(1100);
            search.PreviousSearchCommand.Execute(null);
            WaitFor(() => !search.IsSearching);
            Assert.Equal("quarry song", search.SearchText);
        }

        [Fact]
        public void AnAlbumCardSearchesTheArtistsTopAlbumsFindsTheMissingTracksAndShowsTheCover()
        {
            var search = NewSearchViewModel();
            Search(search, "neon rain");
            var album = search.SearchResultViewModel.Albums.Single();

            // Loading the album's details fills in its other tracks and cover asynchronously, so
            // the wait below covers both.
            album.MoreTracksCommand.Execute(null);

            WaitFor(() => album.IsTracksInfoDownloaded && album.AlbumCover != null);
            Assert.Equal(new[] { "Neon Rain", "Paper Satellites", "Glass Harbor" }, album.Tracks.Select(t => t.Name));
            Assert.Equal(64, album.AlbumCover.Width);
            // The track shares the album's cover object, not a copy.
            Assert.Same(album.AlbumCover, album.Tracks[0].AlbumCover);

            Thread.Sleep(1100);
            Assert.True(album.SearchArtistTopAlbumsAvailable);
            // The artist's top albums replace the results and their name becomes the search text;
            // the new cards then no longer offer the same search.
            album.SearchArtistAlbumsCommand.Execute(null);
            WaitFor(() => !search.IsSearching);
            Assert.Equal("Nova Lights", search.SearchText);
            Assert.Equal(new[] { "Midnight Circuit", "Daybreak Static" }, search.SearchResultViewModel.Albums.Select(a => a.AlbumName));
            Assert.False(search.SearchResultViewModel.Albums[0].SearchArtistTopAlbumsAvailable);
        }

        [Fact]
        public void WhenLastFmFailsTheSearchFindsNothingAndTheGenreStaysEmpty()
        {
            var search = NewSearchViewModel();
            var genres = new GenresViewModel(_context);
            var jazz = (GenreViewModel)genres.Genres.Single(g => g.Name == "jazz");
            // FailingHosts is shared with the server's threads, so it is changed under its lock;
            // removing it in finally keeps later tests working even when this one fails.
            lock (_server.FailingHosts)
            {
                _server.FailingHosts.Add("ws.audioscrobbler.com");
            }
            try
            {
                Search(search, "neon rain");
                // Choosing a genre on the interface thread starts loading its top artists.
                GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() => genres.CurrentGenre = jazz);
                WaitFor(() => !jazz.GenreModel.IsLoading);
            }
            finally
            {
                lock (_server.FailingHosts)
                {
                    _server.FailingHosts.Remove("ws.audioscrobbler.com");
                }
            }

            Assert.Empty(search.SearchResultViewModel.Albums);
            Assert.Contains("Search nothing found/neon rain", AnalyticsEvents());
            Assert.Empty(jazz.TopArtists);
            // A failed load leaves the genre empty and offering no further page.
            Assert.False(jazz.HasMoreItems);
        }

        #endregion

        #region Genres and tags

        [Fact]
        public void ChoosingAGenreLoadsItsTopArtistsWithPicturesPageByPage()
        {
            var genres = new GenresViewModel(_context);
            // The starting genre is "#" until one is chosen.
            Assert.Equal("#", genres.CurrentGenre.Name);
            var indie = (GenreViewModel)genres.Genres.Single(g => g.Name == "indie");

            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() => genres.CurrentGenre = indie);

            // The first page holds 30 artists and reports more; the artist's picture is 300 px
            // wide.
            WaitFor(() => indie.TopArtists.Count == 30);
            Assert.True(indie.HasMoreItems);
            Assert.Equal(300, indie.TopArtists.Single(a => a.Name == "Nova Lights").Cover.Width);
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() => genres.IsNeedContinueSearching = true);
            WaitFor(() => indie.TopArtists.Count == 32);
            // The second page adds the last 2 artists, 32 in all, and ends the paging.
            Assert.False(indie.HasMoreItems);
            Assert.Equal("indie", _context.GlobalContext.SystemSettings.LastShownMusicTag);
            // The chosen tag is stored in the system settings, so a new view model starts on it.
            Assert.Equal("indie", new GenresViewModel(_context).CurrentGenre.Name);
        }

        [Fact]
        public void ChoosingAnArtistOrATagSearchesIt()
        {
            var genres = new GenresViewModel(_context);
            var search = NewSearchViewModel();
            // MainViewModel (a WPF type) joins the two so.
            genres.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "ArtistName")
                {
                    search.SearchText = genres.ArtistName;
                    // An artist click searches with HasArtistOnly true, which gives that artist's
                    // top tracks.
                    search.SearchCommand.Execute(new SearchStatisticsInfo(StartedBy.ArtistNameClick, search.SearchText, ItWas.Suggestion, true));
                }
                if (e.PropertyName == "TagName")
                {
                    search.SearchText = "#" + genres.TagName;
                    search.SearchCommand.Execute(new SearchStatisticsInfo(StartedBy.TagNameClick, search.SearchText, ItWas.UserString, true));
                }
            };

            genres.SelectedArtistCommand.Execute("The Granite Owls");
            WaitFor(() => !search.IsSearching);
            Assert.Equal(new[] { "Quarry Song", "Owl Parliament" }, search.SearchResultViewModel.Albums.Single().Tracks.Select(t => t.Name));

            // Waits out the one-second rule before the tag search.
            Thread.Sleep(1100);
            genres.SelectedTagCommand.Execute("relax");
            WaitFor(() => !search.IsSearching);
            Assert.Equal("Late Tram", search.SearchResultViewModel.Albums.Single().Tracks.Single().Name);
        }

        #endregion

        #region History

        [Fact]
        public void ADownloadWhoseSearchFindsNothingEndsNotFoundAndNotSearching()
        {
            // Without the YouTube searcher, the Last.fm searcher completes a plain track with no content.
            _context.GlobalContext.SystemSettings.IsYoutubeContentEnabled = false;
            var download = new TrackDownloadViewModel(_context, new Track(new NativeTrack { ArtistName = "Nobody Known", AlbumName = "Nowhere", TrackName = "Unheard Song", Duration = TimeSpan.FromSeconds(5) }),
                new HistoryViewModel(_context, _analytics), _analytics);

            // The folder is the download's target.
            download.StartDownload.Execute(_folder);

            // Both flags are needed: content must be marked missing and the search must also have
            // ended.
            WaitFor(() => download.IsContentUnavailable && !download.IsSearching);
        }

        [Fact]
        public void TheHistoryListsDownloadsNewestFirstUpToItsLimitAndClearingKeepsRunningOnes()
        {
            var history = new HistoryViewModel(_context, _analytics);
            // 31 downloads are made; the first 30 are added to the history storage with a file at
            // their stored path, and the 31st is not.
            var downloads = Enumerable.Range(1, 31).Select(i =>
            {
                var track = new NativeTrack { ArtistName = "Copper Tide", AlbumName = "Low Lanterns", TrackName = "Take " + i, Duration = TimeSpan.FromSeconds(5) };
                if (i <= 30)
                {
                    // A download stored in the history is shown as finished.
                    var path = Path.Combine(_folder, i + ".mp3");
                    File.WriteAllBytes(path, new byte[i]);
                    _context.HistoryContext.HistoryStorage.Add(track, null, path);
                }
                return new TrackDownloadViewModel(_context, new Track(track), history, _analytics);
            }).ToList();

            // As each download view model does when its download starts.
            downloads.ForEach(history.NotifyDownloadStarted);

            Assert.Equal(30, history.Items.Count);
            // The limit is 30: all 31 were reported, and the list keeps downloads[30] down to
            // downloads[1], dropping the oldest.
            Assert.Equal(downloads.Skip(1).Reverse(), history.Items);
            Assert.True(history.IsHistoryButtonVisible);
            // Items[1] is downloads[29], which is in the storage, so it shows as finished.
            Assert.True(history.Items[1].IsFinished);
            history.ClearHistoryCommand.Execute(null);
            // Clearing keeps only downloads[30], the one not in the storage.
            Assert.Same(downloads[30], Assert.Single(history.Items));
        }

        #endregion

        #region Sharing

        [Fact]
        public void TrackSharingTextsCarryTheNamesAndEscapedLinks()
        {
            // What TrackViewModel hands to Process.Start for Twitter and mail.
            var twitter = new SharingMessagesBag(new ResourceTwitterSharingMessageReader());
            var mail = new SharingMessagesBag(new ResourceMailSharingMessageReader());
            var twitterTexts = new HashSet<string>();
            var mailTexts = new HashSet<string>();

            // Messages come from TakeNext in varying order, so the loop stops once both bags have
            // shown five distinct texts, or after 500 rounds; the equality checks below then show
            // that no sixth text appeared.
            for (var i = 0; i < 500 && (twitterTexts.Count < 5 || mailTexts.Count < 5); i++)
            {
                var link = twitter.TakeNext("Nova & Lights", "Neon Rain?");
                Assert.StartsWith("http://twitter.com/share?text=", link);
                twitterTexts.Add(Uri.UnescapeDataString(link.Substring("http://twitter.com/share?text=".Length)));
                // The mail link is split into subject, body and a last part after an encoded blank
                // line (%0A%0A); each part is unescaped once.
                var parts = Regex.Match(mail.TakeNext("Nova & Lights", "Neon Rain?"), @"^mailto:\?subject=([^&]*)&body=([^&]*)%0A%0A([^&]*)$").Groups;
                mailTexts.Add(string.Join(" | ", Uri.UnescapeDataString(parts[1].Value), Uri.UnescapeDataString(parts[2].Value), Uri.UnescapeDataString(parts[3].Value)));
            }

            // After one unescape the link is still percent-encoded, so the link was escaped twice:
            // "&" shows as %26 and "?" as %3F.
            Assert.Contains("Listening to Neon Rain? http://www.dravoto.com/?track=Neon%20Rain%3F", twitterTexts);
            Assert.Contains("Check out Nova & Lights http://www.dravoto.com/?artist=Nova%20%26%20Lights", twitterTexts);
            Assert.Equal(5, twitterTexts.Count);
            Assert.Contains("Neon Rain? by Nova & Lights | Listen to Neon Rain? by Nova & Lights: http://www.dravoto.com/?artist=Nova%20%26%20Lights&track=Neon%20Rain%3F | Sent from my music downloader", mailTexts);
            Assert.Contains("Have you heard Nova & Lights? | Check out Nova & Lights: http://www.dravoto.com/?artist=Nova%20%26%20Lights | Sent from my music downloader", mailTexts);
            Assert.Equal(5, mailTexts.Count);
        }

        [Fact]
        public void AlbumTwitterTextIsShortenedTo65Characters()
        {
            // The text ShareTwitter puts after "Listening to" in the link it opens; the command
            // itself starts the browser, so its private step is called.
            Func<string, int?, string> text = (name, year) =>
                (string)typeof(AlbumViewModel).GetMethod("CheckLengthMessageTwitter", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(new AlbumViewModel(_context, new Album(name, "Marta Velle", true, year, false, false), null, _analytics), null);

            // The year, when present, is added as " (2016)".
            Assert.Equal("Blue Hours (2016) by Marta Velle", text("Blue Hours", 2016));
            Assert.Equal("Blue %26 Grey by Marta Velle", text("Blue & Grey", null));
            // 60 characters are too many: the name is cut to 47 and "..." is added, so with " by "
            // and the 11-character artist the text is 50 + 15 = 65 characters.
            Assert.Equal(new string('x', 47) + "... by Marta Velle", text(new string('x', 60), 2016));
        }

        [Fact]
        public void ShareLinkComesFromTheShareServiceAndAFailedRequestCanBeTriedAgain()
        {
            var search = NewSearchViewModel();
            Search(search, "neon rain");
            // The share view model is built for the first track of the first album found.
            var share = new ShareTracksViewModel(_context, search.SearchResultViewModel.Albums[0].Tracks[0].Track);
            string link = null;
            share.PropertyChanged += (sender, e) =>
            {
                // Stands in for the share dialog, which closes on the link: the browser is not
                // started.
                if (e.PropertyName == "SharingLink")
                {
                    link = share.SharingLink;
                    throw new OperationCanceledException("The browser is not started in tests.");
                }
            };
            lock (_server.FailingHosts)
            {
                _server.FailingHosts.Add("www.musicshare.example");
            }
            try
            {
                GuiThreadDispatcher.Instance.InvokeGuiThreadAction(share.Process);
                // While the share host fails, the request ends in the error state and is no longer
                // busy.
                WaitFor(() => share.IsError);
                Assert.False(share.IsBusy);
            }
            finally
            {
                lock (_server.FailingHosts)
                {
                    _server.FailingHosts.Remove("www.musicshare.example");
                }
            }

            // With the host working again, the retry asks the share service once more.
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() => share.TryAgainCommand.Execute(null));

            WaitFor(() => link != null);
            Assert.Matches(@"^http://www\.musicshare\.example/\?id=\d+$", link);
            // The last request to the share endpoint carries the track's fields; its query is
            // split into name and unescaped value.
            var request = _server.Received.Last(r => r.Path == "/share/get_url.php");
            var query = request.Query.TrimStart('?').Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            // The duration is sent in whole seconds and the year as a plain number.
            Assert.Equal(new[] { "Nova Lights", "Neon Rain", "Midnight Circuit", "2011", "5", "NvLneonRain" },
                new[] { "artist_name", "track_name", "album_name", "album_year", "duration", "video_id" }.Select(f => query[f]));
        }

        #endregion

        #region Settings and exit

        [Fact]
        public void SettingsAreStoredInTheUserSettingsAndTheLanguageSwitchesTheTranslations()
        {
            var settings = new SettingsViewModel(_context);
            Assert.Equal("en-US", settings.CurrentLanguage.CultureName);

            settings.SaveToFolder = _folder;
            settings.IsSaveToFolderAutomatically = false;
            settings.IsCreateDirectoryStructureForAlbum = false;
            settings.LimitOfSpeedDownload = 200;
            settings.CurrentLanguage = settings.SupportedLanguages.Single(l => l.CultureName == "de-DE");

            // A fresh UserSettings object on the same key reads straight from the registry, so
            // each setter must have written through at once.
            var stored = new UserSettings(_registryPath + @"\UserSettings");
            Assert.Equal(_folder, stored.SaveToFolder);
            Assert.False(stored.IsSaveToFolderAutomatically);
            Assert.False(stored.IsCreateDirectoryStructureForAlbum);
            Assert.Equal(200, stored.LimitOfSpeedDownload);
            Assert.Equal("de-DE", stored.Culture);
            Assert.Equal("de-DE", _context.GlobalContext.TranslationManager.CurrentLanguage.Name);
            var again = new SettingsViewModel(_context);
            Assert.Equal("de-DE", again.CurrentLanguage.CultureName);
            Assert.Equal(_folder, again.SaveToFolder);
            // The theme was never changed, and it reads back as "Raspberry".
            Assert.Equal("Raspberry", again.CurrentTheme.Name);
        }

        [Fact]
        public void TheSpeedLimitCanBeTurnedOffInALaterSession()
        {
            // Two view models stand for two sessions; the second one's 0 must replace the stored
            // 200.
            new SettingsViewModel(_context).LimitOfSpeedDownload = 200;

            new SettingsViewModel(_context).LimitOfSpeedDownload = 0;

            Assert.Equal(0, _context.GlobalContext.UserSettings.LimitOfSpeedDownload);
        }

        [Fact]
        public void TheExitMessageStopsTheContentSearchesAndTheCoverValidation()
        {
            var search = NewSearchViewModel();
            var contentLoadController = _context.DownloadContext.ContentLoadController;
            // One content search runs at a time; the others wait in the queue.
            contentLoadController.Enqueue(new NativeTrack { ArtistName = "Nova Lights", TrackName = "Neon Rain" });
            contentLoadController.Enqueue(new NativeTrack { ArtistName = "Nova Lights", TrackName = "Glass Harbor" });
            contentLoadController.Enqueue(new NativeTrack { ArtistName = "Nova Lights", TrackName = "Static Bloom" });
            // At least one track is left waiting behind the running search.
            Assert.NotEmpty(contentLoadController.TracksQueue);
            Assert.True(_context.SearchContext.CoverValidator.IsEnabled);

            // The mediator delivers synchronously, so the queue and the cover validator are
            // checked right after it without waiting.
            Mediator<ApplicationGlobalMessage>.Instance.NotifyColleagues(ApplicationGlobalMessage.ApplicationClosing);

            Assert.Empty(contentLoadController.TracksQueue);
            Assert.False(_context.SearchContext.CoverValidator.IsEnabled);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Runs a WPF dispatcher on a thread of its own as the program's interface thread.
        /// </summary>
        private static void StartGuiThread()
        {
            lock (GuiThreadLock)
            {
                // Only the first test instance starts the thread; later ones reuse its dispatcher.
                if (GuiThreadDispatcher.Instance != null)
                {
                    return;
                }
                var ready = new ManualResetEvent(false);
                // The dispatcher is set up on the new thread before the ready signal, and then
                // that thread runs its message loop. As a background thread it does not keep the
                // test process alive.
                new Thread(() =>
                {
                    GuiThreadDispatcher.InitializeInGuiThread();
                    ready.Set();
                    Dispatcher.Run();
                }) { IsBackground = true }.Start();
                // A bounded wait makes a dispatcher that never comes up fail the test instead of
                // hanging it.
                Assert.True(ready.WaitOne(Timeout));
            }
        }

        private static T OnGui<T>(Func<T> read)
        {
            // The value is read right after the call, so this relies on InvokeGuiThreadAction
            // having run the action before it returns.
            var value = default(T);
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() => value = read());
            return value;
        }

        private static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
            // The condition is checked before the deadline, so one that is already true returns at
            // once; otherwise it is polled every 20 ms for up to 20 s before failing with "Timed
            // out".
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out");
                Thread.Sleep(20);
            }
        }

        #endregion
    }
}
