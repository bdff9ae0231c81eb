/*
 * End-to-end tests that drive the downloader's view models through a Session, which builds the
 * program's own contexts, user settings under a fresh registry key and a folder of its own that
 * holds the history and the saved music. Each test creates a Session, starts downloads, album jobs
 * or previews through view-model commands, then polls with Until for the state it expects, because
 * downloading, tagging and playback go on outside the test thread. PauseWhileConverting hooks
 * every download the manager adds so that a pause lands while the downloads run, which lets the
 * pause, resume, stop and cancel tests find partial files. Disposing the Session restores
 * XDG_CONFIG_HOME, deletes its registry key and, unless Keep is set, its folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using GAnalytics.Common;
using GAnalytics.GAnalytics;
using GAnalytics.Parameters;
using Microsoft.Win32;
using SolraVio.Downloader.Logic.Playback;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.SCollector.GoogleAnalytics;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Contexts.Default;
using SolraVio.Downloader.UI.LanguageManager;
using SolraVio.Downloader.UI.Settings;
using SolraVio.Downloader.UI.Tools;
using SolraVio.Downloader.UI.Search;
using SolraVio.Downloader.UI.ViewModels;
using Un4seen.Bass;
using WebServices;
using Xunit;
using NativeTrack = SolraVio.Downloader.InfoSearch.Models.Track;

namespace SolraVio.Tests
{
    /// <summary>
    /// Runs alone: the download context clears the temp folder that YouTube downloads work in, and
    /// the history file is found through XDG_CONFIG_HOME.
    /// </summary>
    [CollectionDefinition("DownloadJobs", DisableParallelization = true)]
    public class DownloadJobsCollection
    {
    }

    /// <summary>
    /// Puts the class in the non-parallel DownloadJobs collection, so these tests run one at a
    /// time: Session changes the process-wide XDG_CONFIG_HOME, and the failed-download test
    /// switches off a video's media in the shared catalog for a while.
    /// </summary>
    [Collection("DownloadJobs")]
    public class DownloadTests
    {
        /// <summary>
        /// Milliseconds, 30 seconds here, that each Until wait and each hold inside
        /// PauseWhileConverting may last before the test fails.
        /// </summary>
        private const int Timeout = 30000;

        #region The program as App joins it

        /// <summary>
        /// The program's own contexts (DefaultApplicationContext) with a dispatcher that runs at
        /// once, the user settings under a key of the test's own saving automatically into the
        /// test folder, and the application data (the history) in that folder.
        /// </summary>
        private sealed class Session : IApplicationContext, IGlobalContext, IDispatcher
        {
            /// <summary>
            /// Supplies the search, download, playback and history contexts and the system
            /// settings; it is built only after XDG_CONFIG_HOME points at Folder, so the history it
            /// reads and writes lives there.
            /// </summary>
            private readonly DefaultApplicationContext _context;
            /// <summary>
            /// A registry key under the current user that only this session uses (a GUID in 32 hex
            /// digits), so settings from one test never reach another; Dispose deletes the whole
            /// tree.
            /// </summary>
            private readonly string _key = @"SOFTWARE\SolraVio.Tests\" + Guid.NewGuid().ToString("N");
            /// <summary>
            /// Read during field initialization, before the constructor sets the variable, and put
            /// back by Dispose; if the variable was unset this is null, and setting null removes it
            /// again.
            /// </summary>
            private readonly string _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

            /// <summary>
            /// With a folder given, the session reopens an earlier session's folder and sees the
            /// history that session left behind when Keep was set; without one a new temp folder is
            /// made.
            /// </summary>
            public Session(string folder = null)
            {
                // These values are read only to create the shared web server and the entry folder
                // before any context starts; the results are discarded.
                _ = WebServer.Shared;
                _ = YoutubeContentTests.EntryFolder.Value;
                YoutubeContentTests.StartGuiThread();
                // As App.InitializeBass does at start; a second call is refused.
                Bass.BASS_Init(0, 48000, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);
                // With no folder given this becomes the temp path plus DownloadTests- and 32 hex
                // digits, unique per session.
                Folder = folder ?? Path.Combine(Path.GetTempPath(), "DownloadTests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Folder);
                // Must come before DefaultApplicationContext is built, since the history file is
                // found through this variable.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
                _context = new DefaultApplicationContext();
                // SaveToFolder is Folder/Music, which is not created here; the not-found test
                // relies on it staying absent when nothing is written.
                UserSettings = new UserSettings(_key) { IsSaveToFolderAutomatically = true, SaveToFolder = Path.Combine(Folder, "Music") };
                // The analytics sender handed to every view model the session builds; its
                // collector gets a delegate that returns false and an empty event map.
                Analytics = new BoomAnalyticsSender(SessionedGAnalyticsCollector.Create("UA-00000000-0", "tests", "YoutubeToMp3", "1.0", () => false,
                    new Dictionary<ApplicationEvents, Func<IParameter>>()));
                History = new HistoryViewModel(this, Analytics);
                Downloaders = new List<IContentDownloader>();
                // Keeps every downloader the manager adds, so Ended can check them all and the
                // restart test can count how many downloads were really started. The lock guards
                // the list because the handler may run on another thread while Ended reads it from
                // the test thread.
                DownloadContext.DownloadManager.DownloadAdded += download =>
                {
                    lock (Downloaders)
                    {
                        Downloaders.Add(download.Downloader);
                    }
                };
            }

            public string Folder { get; private set; }
            public IBoomAnalyticsSender Analytics { get; private set; }
            public HistoryViewModel History { get; private set; }
            public List<IContentDownloader> Downloaders { get; private set; }
            public IGlobalContext GlobalContext { get { return this; } }
            public ISearchContext SearchContext { get { return _context.SearchContext; } }
            public IDownloadContext DownloadContext { get { return _context.DownloadContext; } }
            public IPlaybackContext PlaybackContext { get { return _context.PlaybackContext; } }
            public IHistoryContext HistoryContext { get { return _context.HistoryContext; } }
            public IUserSettings UserSettings { get; private set; }
            public ISystemSettings SystemSettings { get { return _context.GlobalContext.SystemSettings; } }
            public IDispatcher MainDispatcher { get { return this; } }
            public TranslationManager TranslationManager { get { return _context.GlobalContext.TranslationManager; } }
            public ColorThemeManager ColorThemeManager { get { return _context.GlobalContext.ColorThemeManager; } }

            /// <summary>
            /// Runs the action at once on the calling thread instead of queuing it, so view-model
            /// updates happen synchronously on whatever thread raised them.
            /// </summary>
            public void BeginInvoke(Action action)
            {
                action();
            }

            /// <summary>
            /// The download view model of a track of the catalog, as a search result holds it.
            /// </summary>
            public TrackDownloadViewModel Download(string artist, string album, int year, string name, int seconds)
            {
                // Each call builds a fresh SearchResult through Track, so two view models of the
                // same song never share one track object.
                return new TrackDownloadViewModel(this, Track(artist, album, year, name, seconds), History, Analytics);
            }

            /// <summary>
            /// True once every download added has ended.
            /// </summary>
            public bool Ended()
            {
                lock (Downloaders)
                {
                    // A download has ended when it is Finished, FinishedWithError or Canceled;
                    // paused or running ones have not. With no downloads added yet All returns
                    // true, so callers pair it with another condition.
                    return Downloaders.All(d => d.State == ContentDownloaderState.Finished || d.State == ContentDownloaderState.FinishedWithError || d.State == ContentDownloaderState.Canceled);
                }
            }

            public string Music(string file)
            {
                // For example Music("Glass Harbor.mp3") gives Folder/Music/Glass Harbor.mp3.
                return Path.Combine(UserSettings.SaveToFolder, file);
            }

            /// <summary>
            /// The album view model of a search result holding the track, as App shows a shared
            /// track: the search context's controller and the cover validator work on it.
            /// </summary>
            public AlbumViewModel Album(string artist, string album, int year, string name, int seconds)
            {
                var result = new SearchResult();
                result.AppendTrack(new NativeTrack { ArtistName = artist, AlbumName = album, AlbumYear = year, TrackName = name, Duration = TimeSpan.FromSeconds(seconds) });
                // Reset then Initialize points the search context's controller at this one-track
                // result, so the album view model is backed by it; Single throws unless the result
                // yields exactly one album.
                SearchContext.InfoSearchController.Reset();
                SearchContext.InfoSearchController.Initialize(result);
                return new SearchResultViewModel(this, result, null, History, Analytics).Albums.Single();
            }

            /// <summary>
            /// Ends the program; the test folder stays when it is kept for a later start.
            /// </summary>
            public void Dispose()
            {
                // The contexts are disposed before the variable is restored, while they still see
                // the test folder; passing false to DeleteSubKeyTree means a key that was never
                // written raises no error.
                _context.Dispose();
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
                Registry.CurrentUser.DeleteSubKeyTree(_key, false);
                // Keep leaves the folder, with its history and music, for a later Session(folder);
                // that second session, with Keep false, deletes it.
                if (!Keep)
                {
                    Directory.Delete(Folder, true);
                }
            }

            public bool Keep { get; set; }
        }

        /// <summary>
        /// Wraps a native track in a one-track SearchResult and returns the track it produces, so
        /// tracks built by the tests take the same form as tracks from a search.
        /// </summary>
        private static Track Track(string artist, string album, int year, string name, int seconds)
        {
            var result = new SearchResult();
            result.AppendTrack(new NativeTrack { ArtistName = artist, AlbumName = album, AlbumYear = year, TrackName = name, Duration = TimeSpan.FromSeconds(seconds) });
            return result.Albums[0].Tracks[0];
        }

        private static void Until(Func<bool> condition, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            // SpinUntil polls the condition until it is true or Timeout passes; on a timeout the
            // assertion message carries the caller's line from CallerLineNumber, telling apart the
            // several waits of one test.
            Assert.True(SpinWait.SpinUntil(condition, Timeout), "line " + line);
        }

        /// <summary>
        /// Runs the pause command once all the downloads run, from inside the first report of one
        /// converting its track to MP3 (past 50 %, when no HTTP transfer is open), and holds each
        /// download at such a report until its downloader is paused: so the pause lands while they
        /// run, however fast they are, and a file of the download exists.
        /// </summary>
        private static void PauseWhileConverting(Session session, ICommand pause, Func<IEnumerable<TrackDownloadViewModel>> downloads)
        {
            // 0 until some download first reports past 50 %; Interlocked.Exchange lets only one
            // handler, across all the downloads' threads, run the pause command.
            int started = 0;
            session.DownloadContext.DownloadManager.DownloadAdded += download =>
            {
                // One event per download, set when its downloader reports Paused; progress reports
                // past 50 % wait on it, holding the conversion back until the pause has taken
                // effect.
                var paused = new ManualResetEventSlim();
                var downloader = download.Downloader;
                downloader.PropertyChanged += (sender, e) =>
                {
                    // The State check comes first, so a change to Paused releases any progress
                    // report of this download that is still waiting below.
                    if (e.PropertyName == "State" && downloader.State == ContentDownloaderState.Paused)
                    {
                        paused.Set();
                    }
                    else if (e.PropertyName == "Progress" && downloader.Progress > 50 && !paused.IsSet)
                    {
                        // The first report past 50 % waits until every download in the list shows
                        // IsDownloading and then pauses once; for example, with two downloads the
                        // faster one waits here for the slower to start, so one pause command
                        // catches both.
                        if (Interlocked.Exchange(ref started, 1) == 0)
                        {
                            Until(() => downloads().All(d => d.IsDownloading));
                            pause.Execute(null);
                        }
                        // Each report past 50 % before the pause, of this or any other download,
                        // blocks here until its own downloader is Paused, so none finishes early;
                        // once paused, IsSet skips this branch for later reports.
                        Assert.True(paused.Wait(Timeout));
                    }
                };
            };
        }

        #endregion

        #region Jobs

        [Fact]
        public void DownloadingATrackWritesItsTaggedMp3IntoTheSaveFolderAndTheHistory()
        {
            using (var session = new Session())
            {
                // progress keeps the highest DownloadsProgress seen and working records whether
                // IsWorking was ever true, because both are back at rest once the download ends.
                var downloads = new DownloadsViewModel(session);
                double progress = 0;
                bool working = false;
                downloads.PropertyChanged += (sender, e) =>
                {
                    progress = Math.Max(progress, downloads.DownloadsProgress);
                    working |= downloads.IsWorking;
                };
                // A seven-second track of the catalog; its title gives the file name Glass
                // Harbor.mp3 in the save folder.
                var track = session.Download("Nova Lights", "Midnight Circuit", 2011, "Glass Harbor", 7);

                track.StartDownload.Execute(null);

                Until(() => track.IsFinished);
                var file = session.Music("Glass Harbor.mp3");
                Assert.Equal(file, track.DownloadingFilePath);
                // A newly built track is passed, so the history lookup must match by the track's
                // data rather than by the instance the download used.
                var recorded = session.HistoryContext.HistoryStorage.Find(Track("Nova Lights", "Midnight Circuit", 2011, "Glass Harbor", 7).NativeTrack);
                Assert.Equal(file, recorded.Path);
                Assert.Contains(track, session.History.Items);
                Assert.True(working && progress > 0);
                // The download's flags are cleared just after IsFinished is set.
                Until(() => !downloads.IsWorking);
                // The tags are written on a task of their own once the download has finished:
                // the file is opened when it has grown by them.
                Until(() => new FileInfo(file).Length > recorded.Size);
                // Opening the file can throw IOException while the tags are still being written,
                // so the read is retried until it succeeds.
                TagLib.Tag tag = null;
                Until(() =>
                {
                    try
                    {
                        using (var mp3 = TagLib.File.Create(file))
                        {
                            tag = mp3.Tag;
                            return true;
                        }
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                });
                // The tags are filled from the track's data; the year comes back as the unsigned
                // 2011u that TagLib uses.
                Assert.Equal("dravoto.com", tag.Comment);
                Assert.Equal(new[] { "Nova Lights" }, tag.Performers);
                Assert.Equal("Midnight Circuit", tag.Album);
                Assert.Equal("Glass Harbor", tag.Title);
                Assert.Equal(2011u, tag.Year);
            }
        }

        [Fact]
        public void ATrackWithoutContentEndsNotFoundAndWritesNothing()
        {
            using (var session = new Session())
            {
                // A song with no content in the catalog, so the search for it ends in
                // IsContentUnavailable.
                var track = session.Download("Nobody Known", "Nowhere", 2001, "Unheard Song", 5);

                track.StartDownload.Execute(null);

                Until(() => track.IsContentUnavailable);
                Assert.False(track.IsSearching || track.IsDownloading || track.IsFinished);
                // Session never creates the save folder, so its absence shows no file or folder
                // was written.
                Assert.False(Directory.Exists(session.UserSettings.SaveToFolder));
                Assert.Empty(session.HistoryContext.HistoryStorage.Tracks);
            }
        }

        [Fact]
        public void APausedDownloadResumesAndFinishes()
        {
            using (var session = new Session())
            {
                var track = session.Download("Nova Lights", "Midnight Circuit", 2011, "Neon Rain", 5);
                // Hooked before StartDownload so the handler is in place when the manager adds
                // this download.
                PauseWhileConverting(session, track.PauseDownload, () => new[] { track });

                track.StartDownload.Execute(null);
                Until(() => track.IsPaused);
                track.ResumeDownload.Execute(null);

                // IsFinished is set before the other flags are cleared.
                Until(() => track.IsFinished && !track.IsPaused && !track.IsDownloading);
                Assert.False(track.IsPaused || track.IsDownloading);
                // Only the finished file remains: pausing and resuming left no partial file or
                // second name behind.
                Assert.Equal(new[] { "Neon Rain.mp3" }, Directory.GetFiles(session.UserSettings.SaveToFolder).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void AStoppedDownloadLeavesNoFileAndKeepsTheFileWhoseNameItFoundTaken()
        {
            using (var session = new Session())
            {
                Directory.CreateDirectory(session.UserSettings.SaveToFolder);
                // With Glass Harbor.mp3 already present the download writes to Glass Harbor_1.mp3,
                // which the waits below look for.
                File.WriteAllText(session.Music("Glass Harbor.mp3"), "an earlier file");
                var track = session.Download("Nova Lights", "Midnight Circuit", 2011, "Glass Harbor", 7);
                PauseWhileConverting(session, track.PauseDownload, () => new[] { track });
                track.StartDownload.Execute(null);
                Until(() => track.IsPaused);
                // The paused download has already created its file under the new name, so the stop
                // has a partial file to remove.
                Until(() => File.Exists(session.Music("Glass Harbor_1.mp3")));

                track.StopDownload.Execute(null);

                // The stop must remove the _1 file and leave the earlier file, whose name and text
                // are both checked below.
                Until(() => session.Ended() && !File.Exists(session.Music("Glass Harbor_1.mp3")));
                Assert.False(track.IsPaused || track.IsDownloading || track.IsFinished);
                Assert.Equal(new[] { "Glass Harbor.mp3" }, Directory.GetFiles(session.UserSettings.SaveToFolder).Select(Path.GetFileName));
                Assert.Equal("an earlier file", File.ReadAllText(session.Music("Glass Harbor.mp3")));
            }
        }

        [Fact]
        public void AFailedDownloadIsRetriedAndTheFileWhoseNameItFoundTakenStays()
        {
            using (var session = new Session())
            {
                Directory.CreateDirectory(session.UserSettings.SaveToFolder);
                File.WriteAllText(session.Music("Static Bloom.mp3"), "an earlier file");
                var track = session.Download("Nova Lights", "Daybreak Static", 2014, "Static Bloom", 6);
                // The video's media are gone for the first try; no other test runs meanwhile.
                var video = WebServer.Shared.Catalog.FindVideo("NvLstatBlom");
                video.HasMedia = false;
                try
                {
                    track.StartDownload.Execute(null);
                    // Waits for the error state and for every downloader to end, so the media are
                    // turned back on only after the first try has stopped.
                    Until(() => track.IsFinishedWithError && session.Ended());
                }
                finally
                {
                    // Restored in finally, so a failed wait does not leave the shared catalog
                    // without this video's media for later tests.
                    video.HasMedia = true;
                }

                // The retry reuses the same view model and still lands on Static Bloom_1.mp3,
                // since the earlier file holds the plain name.
                track.RetryDownload.Execute(null);

                Until(() => track.IsFinished);
                Assert.False(track.IsFinishedWithError);
                Assert.Equal(session.Music("Static Bloom_1.mp3"), track.DownloadingFilePath);
                Assert.Equal("an earlier file", File.ReadAllText(session.Music("Static Bloom.mp3")));
            }
        }

        [Fact]
        public void TheDownloadBarPausesAndResumesAllDownloads()
        {
            using (var session = new Session())
            {
                var bar = new DownloadsViewModel(session);
                var first = session.Download("The Granite Owls", "Stone Choir", 2008, "Quarry Song", 6);
                var second = session.Download("The Granite Owls", "Stone Choir", 2008, "Owl Parliament", 8);
                // The bar's command pauses both downloads, so both are given as the ones that must
                // be downloading before it runs.
                PauseWhileConverting(session, bar.PauseDownloadsCommand, () => new[] { first, second });
                first.StartDownload.Execute(null);
                second.StartDownload.Execute(null);

                Until(() => bar.IsPaused);
                Assert.True(first.IsPaused && second.IsPaused);
                // Running the pause command on a paused bar resumes the downloads, as the two
                // finished files afterwards show.
                bar.PauseDownloadsCommand.Execute(null);

                // The bar follows once the downloads have cleared their flags after IsFinished.
                Until(() => first.IsFinished && second.IsFinished && !bar.IsWorking && !bar.IsPaused);
                Assert.False(bar.IsWorking || bar.IsPaused);
                Assert.True(File.Exists(session.Music("Quarry Song.mp3")) && File.Exists(session.Music("Owl Parliament.mp3")));
            }
        }

        [Fact]
        public void TheDownloadBarCancelsAllDownloads()
        {
            using (var session = new Session())
            {
                var bar = new DownloadsViewModel(session);
                var first = session.Download("Marta Velle", "Blue Hours", 2016, "Late Tram", 5);
                var second = session.Download("Nova Lights", "Midnight Circuit", 2011, "Paper Satellites", 6);
                PauseWhileConverting(session, bar.PauseDownloadsCommand, () => new[] { first, second });
                first.StartDownload.Execute(null);
                second.StartDownload.Execute(null);
                Until(() => bar.IsPaused);
                // At least one partial file exists before cancelling, so an empty folder
                // afterwards shows the cancel removed it.
                Until(() => Directory.GetFiles(session.UserSettings.SaveToFolder).Length > 0);

                bar.CancelDownloadsCommand.Execute(null);

                Until(() => !bar.IsWorking && session.Ended() && Directory.GetFiles(session.UserSettings.SaveToFolder).Length == 0);
                Assert.False(first.IsPaused || first.IsFinished || second.IsPaused || second.IsFinished);
            }
        }

        [Fact]
        public void DownloadingAnAlbumWritesItsTracksAndCoverIntoItsFolderAndGoesOnAfterAPause()
        {
            using (var session = new Session())
            {
                // The album view model lists every track the catalog has for this album, three
                // here, as the file list below shows, not only Neon Rain.
                var album = session.Album("Nova Lights", "Midnight Circuit", 2011, "Neon Rain", 5);
                // The delegate reads the album's tracks at each call, so the handler checks every
                // track the album shows at that moment.
                PauseWhileConverting(session, album.PauseCommand, () => album.Tracks.Select(t => t.TrackDownloadViewModel));

                album.DownloadCommand.Execute(null);
                // The album takes commands again just after it shows itself paused.
                Until(() => album.IsPaused && album.CanAcceptCommands);
                Assert.True(album.Tracks.All(t => t.TrackDownloadViewModel.IsPaused));
                album.ResumeCommand.Execute(null);

                Until(() => album.IsDownloaded);
                // The album folder sits in the save folder and is named from artist, year and
                // album.
                var folder = session.Music("Nova Lights - 2011 Midnight Circuit");
                Assert.Equal(new[] { "Glass Harbor.mp3", "Neon Rain.mp3", "Paper Satellites.mp3" },
                    Directory.GetFiles(folder, "*.mp3").Select(Path.GetFileName).OrderBy(f => f));
                var width = 0;
                // The cover may still be being written when the album reports it is done, so
                // loading is retried until the image opens; its width must be 300.
                Until(() =>
                {
                    try
                    {
                        using (var cover = System.Drawing.Image.FromFile(Path.Combine(folder, "cover.jpg")))
                        {
                            width = cover.Width;
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                });
                Assert.Equal(300, width);
            }
        }

        [Fact]
        public void ACancelledAlbumLeavesNoTracks()
        {
            using (var session = new Session())
            {
                // The album view model shows two tracks for this album, as the count check below
                // shows.
                var album = session.Album("The Granite Owls", "Stone Choir", 2008, "Quarry Song", 6);
                PauseWhileConverting(session, album.PauseCommand, () => album.Tracks.Select(t => t.TrackDownloadViewModel));
                album.DownloadCommand.Execute(null);
                // The album takes commands again just after it shows itself paused.
                Until(() => album.IsPaused && album.CanAcceptCommands);

                album.CancelCommand.Execute(null);

                // Searches the session folder and all subfolders, so MP3 files left in the album
                // folder would count too.
                Until(() => !album.IsDownloading && session.Ended() && Directory.GetFiles(session.Folder, "*.mp3", SearchOption.AllDirectories).Length == 0);
                Assert.Equal(2, album.Tracks.Count);
                Assert.False(album.IsPaused || album.IsDownloaded || album.Tracks.Any(t => t.TrackDownloadViewModel.IsPaused));
            }
        }

        [Fact]
        public void AFinishedDownloadIsFoundAgainAfterARestartAndCopiedNotFetchedForItsAlbum()
        {
            string folder;
            string file;
            // Keep leaves the folder, with the history and the downloaded file, for the second
            // session on the same folder.
            using (var session = new Session { Keep = true })
            {
                folder = session.Folder;
                file = session.Music("Quarry Song.mp3");
                var track = session.Download("The Granite Owls", "Stone Choir", 2008, "Quarry Song", 6);
                track.StartDownload.Execute(null);
                Until(() => track.IsFinished);
                // The tags are written after the download has ended.
                Until(() => new FileInfo(file).Length > track.FileSize);
            }

            // New contexts on the same folder read the history the first session saved, so the
            // download is known before any search.
            using (var session = new Session(folder))
            {
                var listed = Assert.Single(session.HistoryContext.HistoryStorage.Tracks);
                Assert.Equal("The Granite Owls/Stone Choir/Quarry Song", listed.ArtistName + "/" + listed.AlbumName + "/" + listed.TrackName);
                var album = session.Album("The Granite Owls", "Stone Choir", 2008, "Owl Parliament", 8);

                // Quarry Song is found in the history and copied into the album folder; only Owl
                // Parliament is fetched, so the session records a single downloader.
                album.DownloadCommand.Execute(null);

                Until(() => album.IsDownloaded);
                var found = album.Tracks.Single(t => t.Name == "Quarry Song").TrackDownloadViewModel;
                // The track found in the history still points at the first session's file, not at
                // the copy.
                Assert.Equal(file, found.DownloadingFilePath);
                var albumFolder = session.Music("The Granite Owls - 2008 Stone Choir");
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(albumFolder, "Quarry Song.mp3")));
                Assert.True(File.Exists(Path.Combine(albumFolder, "Owl Parliament.mp3")));
                Assert.Single(session.Downloaders);
            }
        }

        #endregion

        #region Preview

        [Fact]
        public void APreviewPlaysPausesSeeksAndFinishesAndTheBarGoesThroughTheSearchResult()
        {
            using (var session = new Session())
            {
                // Set before the playback bar is built; the player's volume must come out as 35
                // too.
                session.UserSettings.VolumeLevel = 35;
                var bar = new PlaybackViewModel(session);
                var search = new SearchViewModel(session, session.SearchContext, session.History, session.Analytics);
                search.SearchText = "nova lights";
                search.SearchCommand.Execute(new SearchStatisticsInfo(StartedBy.SearchButtonClick, search.SearchText, ItWas.UserString, false));
                // Waits for the search to end with more than two tracks, so there is a last track
                // and one before it.
                Until(() => !search.IsSearching && search.SearchResultViewModel.Albums.Sum(a => a.Tracks.Count) > 2);
                var tracks = search.SearchResultViewModel.Albums.SelectMany(a => a.Tracks).ToList();
                // The last track is used so the previous-track command has a track to go to and
                // the next-track command comes back to it.
                var last = tracks[tracks.Count - 1];
                var preview = last.TrackPlaybackViewModel;
                var player = session.PlaybackContext.Player;
                // The player runs through the search result, which is what lets the bar move
                // between its tracks.
                Assert.IsType<SearchResultPlaylistIterator>(player.PlaylistIterator);
                Assert.Equal(35, player.Volume);

                preview.PlayCommand.Execute(null);
                Until(() => preview.IsPlayed && !preview.IsBusy && preview.Progress > 0);
                var started = preview.Progress;
                // Progress must grow after the first report, showing playback really goes on.
                Until(() => preview.Progress > started);
                Assert.Equal(last.Name, bar.TrackName);
                preview.PausePlay.Execute(null);
                Until(() => !preview.IsPlayed);
                var paused = preview.Progress;
                // Seeking while paused: begin, then end at 90.0, puts progress between 89 and 91;
                // a paused value below 89 shows the jump came from the seek.
                preview.SeekBeginCommand.Execute(null);
                preview.SeekEndCommand.Execute(90.0);
                Assert.InRange(preview.Progress, 89, 91);
                Assert.True(paused < 89);
                preview.PlayCommand.Execute(null);
                Until(() => preview.IsFinished && !preview.IsPlayed);

                bar.PrevTrackCommand.Execute(null);
                // After the preview has finished, the previous command readies the track before
                // the last without playing it.
                Until(() => bar.IsReady && bar.TrackName == tracks[tracks.Count - 2].Name);
                bar.PlayCommand.Execute(null);
                Until(() => bar.IsPlayed);
                bar.NextTrackCommand.Execute(null);
                // Going next returns to the last track, and that track's own preview view model
                // shows it playing as well.
                Until(() => bar.IsPlayed && bar.TrackName == last.Name && preview.IsPlayed);
                bar.Volume = 60;
                // Setting the bar's volume updates both the user setting and the player.
                Assert.Equal(60, session.UserSettings.VolumeLevel);
                Assert.Equal(60, player.Volume);
            }
        }

        [Fact]
        public void APreviewThatCannotPlayRaisesThePlayersErrorAndStops()
        {
            using (var session = new Session())
            {
                var track = Track("Lost Tape", "Unknown", 2000, "Missing Media", 5);
                var preview = new TrackPlaybackViewModel(session, track, session.Analytics);
                var errors = new System.Collections.Concurrent.ConcurrentQueue<Exception>();
                // The player's errors are gathered in a concurrent queue and read from the test
                // thread through ToArray.
                session.PlaybackContext.Player.ErrorOccured += (sender, error) => errors.Enqueue(error);

                preview.PlayCommand.Execute(null);

                Until(() => !preview.IsBusy && errors.ToArray().Any(e => ((TrackPlayerException)e).Error == TrackPlayerException.ErrorKind.PlayerInitializationFailed));
                // The failure is reported as a player error, not as content being unavailable.
                Assert.False(preview.IsPlayed || preview.IsContentUnavailable);
            }
        }

        #endregion
    }
}
