/*
 * Drives the downloader's logic with the shared WebServer in place. It covers info searches
 * through InfoSearchController and individual searchers, album covers and artist pictures, the
 * merged suggestion list, and the download history with its file and search views. Run enqueues a
 * request and blocks on its Completed or ErrorOccurred event, RunSearcher does the same for a bare
 * searcher, and WaitFor polls a condition. Components that live on an interface thread share one
 * WPF dispatcher that StartGuiThread starts, and their setup is sent to it through
 * GuiThreadDispatcher. Each wait on an event or condition is bounded by Timeout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using MyDownloader.Core;
using SolraVio.Downloader.InfoSearch;
using SolraVio.Downloader.Logic.Covers;
using SolraVio.Downloader.Logic.History;
using SolraVio.Downloader.Logic.Images;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.Logic.Search.LastFm;
using SolraVio.Downloader.Logic.Search.Requests;
using SolraVio.Downloader.Logic.Suggestions.LastFm;
using SolraVio.Downloader.Logic.Suggestions.Youtube;
using SolraVio.Downloader.Logic.Threading;
using SolraVio.Downloader.PluginCommons;
using WebServices;
using Xunit;
using NativeTrack = SolraVio.Downloader.InfoSearch.Models.Track;
using SearchResult = SolraVio.Downloader.Logic.Models.SearchResult;

namespace SolraVio.Tests
{
    public class LogicTests
    {
        /// <summary>
        /// In milliseconds. Used by Run, RunSearcher, WaitFor, StartGuiThread and the tests' own
        /// event waits, so a component that never reports fails its test instead of hanging it.
        /// </summary>
        private const int Timeout = 20000;

        /// <summary>
        /// The patterns 011's search contexts hand to the video id extractor.
        /// </summary>
        private static readonly List<string> VideoIdPatterns = new List<string>
        {
            @"href=""(?>https:\/\/www\.youtube\.com)?\/watch\?v=(.*?)""",
            @"""videoRenderer"".+?videoId"":""(.+?)"""
        };

        /// <summary>
        /// Serializes StartGuiThread across tests running at the same time, so two callers cannot
        /// both see no dispatcher and start two threads.
        /// </summary>
        private static readonly object GuiThreadLock = new object();

        #region Search

        [Fact]
        public void SearchByTextGroupsTracksIntoAlbumsAndContinuesWithTheNextPage()
        {
            var server = WebServer.Shared;
            var controller = new InfoSearchController(new InfoSearcherFactoryWeb());
            var result = new SearchResult();
            controller.Initialize(result);

            // Run returns the Completed flag. True here means a further page exists, and the
            // ContinueSearchRequest below turns it into a third album while reporting that nothing
            // more follows.
            Assert.True(Run(controller, new GeneralSearchRequest { Query = "copper tide" }));
            Assert.Equal(new[] { "Low Lanterns", "Salt Roads" }, result.Albums.Select(a => a.Name));
            Assert.Equal(new[] { 6, 4 }, result.Albums.Select(a => a.Tracks.Count));
            Assert.Equal(2012, result.Albums[0].Year);
            Assert.Equal(TimeSpan.FromSeconds(5), result.Albums[0].Tracks[0].Duration);
            Assert.All(result.Albums.SelectMany(a => a.Tracks), t => Assert.True(t.IsRelevant));

            Assert.False(Run(controller, new ContinueSearchRequest()));
            Assert.Equal(new[] { "Low Lanterns", "Salt Roads", "Ferry at Dawn" }, result.Albums.Select(a => a.Name));
            Assert.Equal(new[] { "Ferry at Dawn", "Keeper" }, result.Albums[2].Tracks.Select(t => t.Name));
        }

        [Fact]
        public void SearchByTextWithoutMatchEndsWithNothingFound()
        {
            var server = WebServer.Shared;
            var controller = new InfoSearchController(new InfoSearcherFactoryWeb());
            var result = new SearchResult();
            controller.Initialize(result);

            // A query without matches still completes, since an ErrorOccurred would fail Run, and
            // adds no album.
            Assert.False(Run(controller, new GeneralSearchRequest { Query = "zebra xylophone" }));
            Assert.Empty(result.Albums);
        }

        [Fact]
        public void TopArtistTracksFillTheArtistsAlbums()
        {
            var server = WebServer.Shared;
            var controller = new InfoSearchController(new InfoSearcherFactoryWeb());
            var result = new SearchResult();
            controller.Initialize(result);

            // One page holds all of this artist's top tracks, so the first run reports no more.
            Assert.False(Run(controller, new TopArtistTracksSearchRequest { Query = "Nova Lights" }));
            Assert.Equal(new[] { "Midnight Circuit", "Daybreak Static" }, result.Albums.Select(a => a.Name));
            Assert.Equal(new[] { "Paper Satellites", "Glass Harbor", "Neon Rain" }, result.Albums[0].Tracks.Select(t => t.Name));
            Assert.Equal(2014, result.Albums[1].Year);
        }

        [Fact]
        public void TopArtistTracksContinueWithTheNextPage()
        {
            var server = WebServer.Shared;
            var controller = new InfoSearchController(new InfoSearcherFactoryWeb());
            var result = new SearchResult();
            controller.Initialize(result);

            // This artist needs two pages: the first run reports more, the continuation reports
            // none, and the 12 tracks of both end up in three albums.
            Assert.True(Run(controller, new TopArtistTracksSearchRequest { Query = "Copper Tide" }));
            Assert.False(Run(controller, new TopArtistTracksContinueSearchRequest()));

            Assert.Equal(new[] { "Low Lanterns", "Salt Roads", "Ferry at Dawn" }, result.Albums.Select(a => a.Name));
            Assert.Equal(12, result.Albums.Sum(a => a.Tracks.Count));
        }

        [Fact]
        public void DequeuedRequestIsNotifiedAndNeverSearched()
        {
            // The controller is disabled before the request is enqueued, so the request can only
            // wait in the queue while the test takes it out again.
            var controller = new InfoSearchController(new InfoSearcherFactoryWeb());
            controller.Initialize(new SearchResult());
            controller.IsEnabled = false;
            var request = new GeneralSearchRequest { Query = "copper tide" };
            var dequeued = 0;
            request.Dequeued += r => dequeued++;
            controller.Enqueue(request);

            // Dequeue must raise the request's Dequeued event exactly once. Enabling afterwards
            // shows that nothing left in the queue gets processed.
            controller.Dequeue(request);
            controller.IsEnabled = true;

            Assert.Equal(1, dequeued);
            Assert.Empty(controller.Queue);
            Assert.False(request.IsQueued || request.IsProcessing);
        }

        [Fact]
        public void EveryQueuedRequestIsToldOfItsOwnCompletion()
        {
            var server = WebServer.Shared;
            var controller = new InfoSearchController(new InfoSearcherFactoryWeb());
            controller.Initialize(new SearchResult());
            // Kept disabled while all six identical requests are queued, so they start together
            // only when IsEnabled is set below.
            controller.IsEnabled = false;
            var requests = Enumerable.Range(0, 6).Select(i => new AlbumSearchRequest { Artist = "The Granite Owls", Album = "Stone Choir", Tracks = new ITrack[0] }).ToList();
            var completed = new List<SearchRequest>();
            var allDone = new CountdownEvent(requests.Count);
            foreach (var request in requests)
            {
                // Each handler records the request it is passed. Distinct yields six only if every
                // Completed reports its own request.
                request.Completed += (r, more) =>
                {
                    lock (completed)
                    {
                        completed.Add(r);
                    }
                    // The countdown starts at the request count, so Wait returns only after six
                    // signals.
                    allDone.Signal();
                };
                controller.Enqueue(request);
            }

            controller.IsEnabled = true;

            Assert.True(allDone.Wait(Timeout));
            Assert.Equal(requests.Count, completed.Distinct().Count());
        }

        [Fact]
        public void AppleTunesSearchesSongsByText()
        {
            var server = WebServer.Shared;
            // Initialize returns the result object that Start then fills with tracks.
            var searcher = new SolraVio.Downloader.Logic.Search.Apple.AppleTunesInfoSearcher("en-US");
            var result = searcher.Initialize("Nova Lights");
            var hasMoreResults = true;
            var done = new ManualResetEvent(false);
            // hasMoreResults starts true, so the assert below sees false only if Completed
            // delivered it.
            searcher.Completed += (s, e) =>
            {
                hasMoreResults = e.HasMoreResults;
                done.Set();
            };

            searcher.Start();

            Assert.True(done.WaitOne(Timeout));
            Assert.False(hasMoreResults);
            Assert.Equal(new[] { "Paper Satellites", "Glass Harbor", "Neon Rain", "Static Bloom" }, result.Results.Select(t => t.TrackName));
            Assert.Equal("Daybreak Static", result.Results[3].AlbumName);
            Assert.Equal(2014, result.Results[3].AlbumYear);

            // Initializing the same searcher again returns a second result object, and only that
            // object is checked after the rerun.
            var second = searcher.Initialize("Marta Velle");
            RunSearcher(searcher);
            Assert.Equal("Late Tram", Assert.Single(second.Results).TrackName);
        }

        [Fact]
        public void AlbumSearchBringsTheAlbumsTracks()
        {
            var server = WebServer.Shared;
            var controller = new InfoSearchController(new InfoSearcherFactoryWeb());
            var result = new SearchResult();
            controller.Initialize(result);

            Run(controller, new AlbumSearchRequest { Artist = "The Granite Owls", Album = "Stone Choir", Tracks = new ITrack[0] });

            var album = Assert.Single(result.Albums);
            Assert.Equal(new[] { "Quarry Song", "Owl Parliament" }, album.Tracks.Select(t => t.Name));
            Assert.Equal(2008, album.Year);
            Assert.Equal(TimeSpan.FromSeconds(8), album.Tracks[1].Duration);
        }

        [Fact]
        public void DeezerSearchesTracksByTextAndByAlbum()
        {
            var server = WebServer.Shared;
            var byText = new DeezerInfoSearcher();
            var textResult = byText.Initialize("Nova Lights");
            RunSearcher(byText);

            Assert.Equal(new[] { "Paper Satellites", "Glass Harbor", "Neon Rain", "Static Bloom" }, textResult.Results.Select(t => t.TrackName));
            Assert.Equal(new int?[] { 2011, 2011, 2011, 2014 }, textResult.Results.Select(t => t.AlbumYear));

            // A searcher of its own: the first one's worker may still be clearing its query.
            var afterStop = new DeezerInfoSearcher();
            // Stop is called on a searcher that never started. The Initialize and run that follow
            // must still work.
            afterStop.Stop();
            // A query containing an ampersand must come back with the single track Neon Rain.
            var ampersandResult = afterStop.Initialize("Nova Lights & Neon Rain");
            RunSearcher(afterStop);
            Assert.Equal("Neon Rain", Assert.Single(ampersandResult.Results).TrackName);

            var byAlbum = new DeezerInfoSearcher();
            // The album overload takes the artist, the album and an empty array of known tracks.
            var albumResult = byAlbum.Initialize("Marta Velle", "Blue Hours", new ITrack[0]);
            RunSearcher(byAlbum);

            var track = Assert.Single(albumResult.Results);
            Assert.Equal("Late Tram", track.TrackName);
            Assert.Equal(2016, track.AlbumYear);
            Assert.Equal(TimeSpan.FromSeconds(5), track.Duration);
        }

        [Fact]
        public void VideoIdOfATrackComesFromTheResultsPage()
        {
            var server = WebServer.Shared;
            var extractor = new YoutubeSearchMarkupVideoIdExtractor(new YoutubeSearchUrlFormatter(), VideoIdPatterns);
            var track = new LastFmTrackFromWeb("https://www.last.fm/music/Nova+Lights/_/Glass+Harbor", extractor, "Nova Lights", "Glass Harbor");
            var changed = new List<string>();
            track.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // CaseOf gets one function for a found id and one for none, which map the result to
            // the id or null. Finding an id also stores it in VideoId and raises PropertyChanged
            // naming it.
            Assert.Equal("NvLglassHrb", track.ExtractVideoId().CaseOf(id => id, () => null));
            Assert.Equal("NvLglassHrb", track.VideoId);
            Assert.Contains("VideoId", changed);

            var unknown = new LastFmTrackFromWeb("https://www.last.fm/music/Nobody/_/Nothing", extractor, "Nobody", "Nothing");
            Assert.Null(unknown.ExtractVideoId().CaseOf(id => id, () => null));
            // When nothing is found, VideoId holds the empty string rather than null.
            Assert.Equal("", unknown.VideoId);

            // This constructor reads the names from a JSON object with name and artist.name fields
            // instead of separate strings.
            var fromJson = new LastFmTrackFromWeb("https://www.last.fm/music/Nova+Lights/_/Glass+Harbor", extractor,
                new SharpJSON.JSONObject("{\"name\":\"Glass Harbor\",\"artist\":{\"name\":\"Nova Lights\"}}"));
            Assert.Equal(new[] { "Nova Lights", "Glass Harbor" }, new[] { fromJson.ArtistName, fromJson.TrackName });
        }

        #endregion

        #region Covers

        [Fact]
        public void AlbumCoversAreSetOnTheAlbumsAndAnUnknownAlbumGetsTheDefault()
        {
            var server = WebServer.Shared;
            // The cover manager is set up on the interface thread, so the shared dispatcher must
            // exist first.
            StartGuiThread();
            var result = new SearchResult();
            result.AppendTrack(new NativeTrack { ArtistName = "Nova Lights", AlbumName = "Midnight Circuit", TrackName = "Neon Rain" });
            result.AppendTrack(new NativeTrack { ArtistName = "Nobody", AlbumName = "Nothing", TrackName = "Silence" });
            // Blank 8×8 default cover. The asserts compare it by reference, so the same instance
            // must reach the manager and the unknown album.
            var defaultCover = ImageTools.Instance.CreateImageFromNative(new Bitmap(8, 8));
            var manager = new AlbumCoverValidationManager(defaultCover) { DesiredSize = new ImageSize(48, 48) };

            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() =>
            {
                manager.SearchResult = result;
                manager.IsEnabled = true;
            });

            // Covers are set asynchronously, so the test polls until every album has one.
            WaitFor(() => result.Albums.All(a => a.Cover != null));
            var album = result.Albums[0];
            // The found cover comes out at DesiredSize, 48×48. Both urls are built from the first
            // catalog album's mbid, with the medium and extralarge size names.
            Assert.Equal(new[] { 48, 48 }, new[] { album.Cover.Width, album.Cover.Height });
            Assert.Equal(CoversService.ImageUrl(server.Catalog.Albums[0].Mbid, "medium"), album.CoverUrl);
            Assert.Equal(CoversService.ImageUrl(server.Catalog.Albums[0].Mbid, "extralarge"), album.LargeCoverUrl);
            Assert.Same(defaultCover, result.Albums[1].Cover);
        }

        [Fact]
        public void ArtistPicturesAreSetOnTheArtists()
        {
            var server = WebServer.Shared;
            StartGuiThread();
            var artists = new ObservableCollection<Artist>();
            var defaultCover = ImageTools.Instance.CreateImageFromNative(new Bitmap(8, 8));
            var manager = new ArtistCoverValidationManager(defaultCover);
            // The known artist's url is built from its catalog mbid with the large size name. The
            // loaded picture's width, 174, is what the test checks.
            var known = new Artist(new SolraVio.Miscellaneous.Interface.Artist("Marta Velle"))
            {
                CoverUrl = CoversService.ImageUrl(server.Catalog.FindArtist("Marta Velle").Mbid, "large")
            };
            var unknown = new Artist(new SolraVio.Miscellaneous.Interface.Artist("Nobody"))
            {
                CoverUrl = "https://lastfm.freetls.fastly.net/i/u/174s/00000000-0000-0000-0000-000000000000.png"
            };

            // The artists are added after IsEnabled is set, so the manager must pick up items
            // added to a collection it already watches.
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() =>
            {
                manager.Artists = artists;
                manager.IsEnabled = true;
                artists.Add(known);
                artists.Add(unknown);
            });

            WaitFor(() => known.Cover != null && unknown.Cover != null);
            Assert.Equal(174, known.Cover.Width);
            Assert.Same(defaultCover, unknown.Cover);
        }

        [Fact]
        public void LargeCoverIsDownloadedAndSavedWhenTheShownOneIsTooSmall()
        {
            var server = WebServer.Shared;
            var folder = TempFolder();
            var path = Path.Combine(folder, "cover.jpg");
            // A 64×64 cover is smaller than the downloader's 250×250, which per the test's name
            // makes it fetch the image at LargeCoverUrl.
            var album = new Album("Blue Hours", "Marta Velle", true, 2016, false, false)
            {
                Cover = ImageTools.Instance.CreateImageFromNative(new Bitmap(64, 64)),
                LargeCoverUrl = CoversService.ImageUrl(server.Catalog.FindAlbum("Marta Velle", "Blue Hours").Mbid, "extralarge")
            };

            // Not awaited. The file is polled until it reads as an image 300 pixels wide.
            new AlbumLargeCoverDownloader(new ImageSize(250, 250)).DownloadAlbumCoverAsync(album, path);

            WaitFor(() => ReadImageWidth(path) == 300);
            using (var saved = Image.FromFile(path))
            {
                // The saved file must be in JPEG format, matching its .jpg name.
                Assert.Equal(ImageFormat.Jpeg, saved.RawFormat);
            }
        }

        #endregion

        #region Suggestions

        [Fact]
        public void SuggestionsMergeLastFmAndYoutubeWithoutNearDuplicates()
        {
            var server = WebServer.Shared;
            StartGuiThread();
            // Both Completed and ErrorOccurred set done. The error is checked afterwards, so a
            // failure shows as that exception instead of a timeout.
            var suggestor = new LastFmImprovedByYoutubeSuggestor(new LastFmSuggestor(), new YoutubeSuggestor());
            var done = new ManualResetEvent(false);
            Exception error = null;
            suggestor.Completed += (s, e) => done.Set();
            suggestor.ErrorOccurred += (s, e) =>
            {
                error = e.Exception;
                done.Set();
            };

            // UpdateSuggestions is called on the interface thread.
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() => suggestor.UpdateSuggestions("nova"));

            Assert.True(done.WaitOne(Timeout));
            Assert.Null(error);
            var texts = suggestor.Suggestions.Select(s => s.Text).ToList();
            Assert.Equal("Nova Lights", texts[0]);
            // Exactly one plain Paper Satellites entry remains, while the (Live) variant and other
            // titles stay as separate entries.
            Assert.Single(texts, "Nova Lights — Paper Satellites");
            Assert.Contains("Nova Lights — Paper Satellites (Live)", texts);
            Assert.Contains("Nova Lights — Static Bloom", texts);
            Assert.DoesNotContain(suggestor.Suggestions, s => s.CheckIsAlbum());
        }

        #endregion

        #region History

        [Fact]
        public void FinishedDownloadIsKeptInTheHistoryFoundByWordsAndMirroredIntoAResult()
        {
            var server = WebServer.Shared;
            var folder = TempFolder();
            // The history file sits in a subfolder of the temp folder that the test does not
            // create.
            var file = Path.Combine(folder, "YoutubeToMp3Converter", "DownloadsHistory.xml");
            var storage = new HistoryStorage();
            var manager = NewDownloadManager();
            // The controller is not stored. The test relies on its constructor to pass the
            // manager's finished downloads into storage.
            new HistoryController(storage, manager);
            storage.BindToFile(file);
            var track = new NativeTrack { ArtistName = "Nova Lights", AlbumName = "Midnight Circuit", TrackName = "Paper Satellites", Duration = TimeSpan.FromSeconds(6) };
            var target = Path.Combine(folder, "Nova Lights - Paper Satellites.mp3");

            // The url host and ProviderId are both files.example, the one key in
            // NewDownloadManager's factory, which maps it to a MyDownloader.Core.Downloader.
            manager.Add(new Download { Info = new UrlContentInfo("http://files.example/page?text=audio"), Track = track, TargetPath = target });

            WaitFor(() => storage.Tracks.Count == 1);
            Assert.NotNull(storage.Find(track));
            // A second storage bound to the same file shows the entry was persisted, with the
            // target path and the downloaded file's actual length.
            var reloaded = new HistoryStorage();
            reloaded.BindToFile(file);
            var found = reloaded.Find(track);
            Assert.Equal(target, found.Path);
            Assert.Equal(new FileInfo(target).Length, found.Size);

            // The history is used as an info source: the single word satellites must match the
            // stored track.
            var controller = new InfoSearchController(new InfoSearcherFactoryHistory(reloaded));
            var searchResult = new SearchResult();
            controller.Initialize(searchResult);
            Run(controller, new GeneralSearchRequest { Query = "satellites" });
            Assert.Equal("Paper Satellites", Assert.Single(Assert.Single(searchResult.Albums).Tracks).Name);

            var mirror = new SearchResult();
            var direct = new DirectHistorySearchController(reloaded);
            direct.Initialize(mirror);
            // Initialization is asynchronous, so the test waits for Isinitialized before changing
            // storage.
            WaitFor(() => direct.Isinitialized);
            // The file is written first, so the path handed to Add exists.
            File.WriteAllText(Path.Combine(folder, "late.mp3"), "x");
            reloaded.Add(new NativeTrack { ArtistName = "Marta Velle", AlbumName = "Blue Hours", TrackName = "Late Tram" }, null, Path.Combine(folder, "late.mp3"));
            // No wait: the new track must already appear in the mirror as an album placed ahead of
            // the existing one.
            Assert.Equal(new[] { "Blue Hours", "Midnight Circuit" }, mirror.Albums.Select(a => a.Name));
        }

        [Fact]
        public void HistorySearchStoppedWhileRunningAddsNoMoreAndDoesNotComplete()
        {
            // The storage is filled in memory and is not bound to a file.
            var storage = new HistoryStorage();
            storage.Tracks.Add(new NativeTrack { ArtistName = "Nova Lights", TrackName = "Neon Rain" });
            storage.Tracks.Add(new NativeTrack { ArtistName = "Nova Lights", TrackName = "Glass Harbor" });
            var searcher = new HistoryInfoSearcher(storage);
            // The query is empty and the second argument null. With two stored tracks, stopping at
            // the first addition must leave exactly one result.
            var result = searcher.Initialize("", null);
            var cancelled = new ManualResetEvent(false);
            var completed = false;
            searcher.Cancelled += (s, e) => cancelled.Set();
            searcher.Completed += (s, e) => completed = true;
            // Stop is called from inside the first addition to the results, while the search is
            // still running.
            result.Results.CollectionChanged += (s, e) => searcher.Stop();

            searcher.Start();

            Assert.True(cancelled.WaitOne(Timeout));
            // Gives any late addition or Completed time to happen before the asserts.
            Thread.Sleep(500);
            Assert.Single(result.Results);
            Assert.False(completed);
        }

        [Fact]
        public void FailedDownloadLeavesNoHistory()
        {
            var server = WebServer.Shared;
            var folder = TempFolder();
            var storage = new HistoryStorage();
            var manager = NewDownloadManager();
            new HistoryController(storage, manager);
            storage.BindToFile(Path.Combine(folder, "DownloadsHistory.xml"));
            var download = new Download
            {
                Info = new UrlContentInfo("http://files.example/missing"),
                Track = new NativeTrack { ArtistName = "Nova Lights", TrackName = "Neon Rain" },
                TargetPath = Path.Combine(folder, "Neon Rain.mp3")
            };

            manager.Add(download);

            // The url's path is expected to fail, so the download ends in FinishedWithError.
            // Neither storage nor a history file may gain anything.
            WaitFor(() => download.Downloader.State == ContentDownloaderState.FinishedWithError);
            Assert.Empty(storage.Tracks);
            Assert.False(File.Exists(Path.Combine(folder, "DownloadsHistory.xml")));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Enqueues a request and waits for its outcome; returns whether more results follow.
        /// </summary>
        private static bool Run(InfoSearchController controller, SearchRequest request)
        {
            var done = new ManualResetEvent(false);
            var hasMoreResults = false;
            Exception error = null;
            // Both handlers set done. The error is checked only after the wait, so a failed search
            // fails the test with its exception.
            request.Completed += (r, more) =>
            {
                hasMoreResults = more;
                done.Set();
            };
            request.ErrorOccurred += (r, e) =>
            {
                error = e;
                done.Set();
            };
            controller.Enqueue(request);
            Assert.True(done.WaitOne(Timeout));
            Assert.Null(error);
            return hasMoreResults;
        }

        /// <summary>
        /// Waits for Completed only, so a searcher that reports an error fails here by timeout.
        /// Handlers from earlier runs of the same searcher stay subscribed.
        /// </summary>
        private static void RunSearcher(IInfoSearcher searcher)
        {
            var done = new ManualResetEvent(false);
            searcher.Completed += (s, e) => done.Set();
            searcher.Start();
            Assert.True(done.WaitOne(Timeout));
        }

        private static DownloadManager NewDownloadManager()
        {
            // The factory has one key, files.example, mapped to a new MyDownloader.Core.Downloader
            // for each download.
            return new DownloadManager(new DownloaderFactory(new Dictionary<string, Func<Download, IContentDownloader>>
            {
                { "files.example", download => new MyDownloader.Core.Downloader(download) }
            }));
        }

        /// <summary>
        /// Runs a WPF dispatcher on a thread of its own as the program's interface thread.
        /// </summary>
        private static void StartGuiThread()
        {
            // The check and the start both happen under the lock. Waiting on ready keeps the lock
            // until InitializeInGuiThread has run on the new thread, so a later caller reaches the
            // Instance check only after that.
            lock (GuiThreadLock)
            {
                if (GuiThreadDispatcher.Instance != null)
                {
                    return;
                }

                var ready = new ManualResetEvent(false);
                // Dispatcher.Run blocks and processes queued work for as long as the thread lives.
                // IsBackground keeps this thread from holding the test process open.
                var thread = new Thread(() =>
                {
                    GuiThreadDispatcher.InitializeInGuiThread();
                    ready.Set();
                    Dispatcher.Run();
                }) { IsBackground = true };
                thread.Start();
                Assert.True(ready.WaitOne(Timeout));
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            // A condition that is already true returns at once. Otherwise the deadline is checked
            // after each failed poll, 20 ms apart.
            var deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out");
                Thread.Sleep(20);
            }
        }

        private static int ReadImageWidth(string path)
        {
            // Any failure to load, such as a file not written yet or still being written, reads as
            // width 0, so WaitFor keeps polling.
            try
            {
                using (var image = Image.FromFile(path))
                {
                    return image.Width;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static string TempFolder()
        {
            // A new folder on each call, under the temp path and named with a GUID without
            // hyphens. Nothing here deletes it.
            var folder = Path.Combine(Path.GetTempPath(), "solravio-logic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A direct link, as the content infos of the direct-link providers carry it.
        /// </summary>
        private class UrlContentInfo : IContentInfo
        {
            public UrlContentInfo(string url)
            {
                Url = url;
            }

            public string Url { get; private set; }

            /// <summary>
            /// The same value as the key of NewDownloadManager's factory.
            /// </summary>
            public object ProviderId
            {
                get { return "files.example"; }
            }

            public double Rank
            {
                get { return 0.5; }
            }

            public long Size
            {
                get { return 0; }
            }

            public TimeSpan Duration
            {
                get { return TimeSpan.Zero; }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        #endregion
    }
}
