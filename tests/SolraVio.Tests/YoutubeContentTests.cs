/*
 * Runs the program's YouTube searchers and downloader end to end and checks what they find and
 * write. Search starts a searcher and blocks until Completed or ErrorOccured hands over the
 * outcome. Find narrows that outcome to the single YoutubeContentInfo, which Download pushes
 * through a DownloadManager whose factory builds the YouTube downloader. Download records every
 * State change until an end state is reached. Download first forces EntryFolder, whose
 * MakeEntryAssembly gives the test domain an entry assembly with fpcalc.exe beside it. Finished
 * files are checked with ffmpeg and ffprobe through Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Windows.Threading;
using MyDownloader.Core;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.Logic.Search.LastFm;
using SolraVio.Downloader.Logic.Threading;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Downloader.YoutubeContentSearcher.InfoSearcher;
using WebServices;
using Xunit;
using NativeTrack = SolraVio.Downloader.InfoSearch.Models.Track;

namespace SolraVio.Tests
{
    public class YoutubeContentTests
    {
        /// <summary>
        /// Every wait on a search, a download or the GUI thread is capped at 60000 ms, so a stuck
        /// step fails its test rather than hanging the run.
        /// </summary>
        private const int Timeout = 60000;

        /// <summary>
        /// Serializes StartGuiThread so two tests cannot both see no dispatcher and each start a
        /// GUI thread.
        /// </summary>
        private static readonly object GuiThreadLock = new object();

        /// <summary>
        /// Lazy&lt;T&gt; builds and executes the entry assembly once per test run, on the first
        /// Download, whatever order the tests run in.
        /// </summary>
        internal static readonly Lazy<string> EntryFolder = new Lazy<string>(MakeEntryAssembly);

        #region Search

        [Fact]
        public void SearcherRanksTheTracksVideoFirstAndKeepsTheItunesReferenceEntry()
        {
            // Passing true turns on the search for an iTunes reference entry. Six seconds is the
            // duration the found content must report back.
            var info = Find(new NativeTrack { ArtistName = "Nova Lights", TrackName = "Paper Satellites", Duration = TimeSpan.FromSeconds(6) }, true);

            // The URLs are compared as a sequence, so the track's own video must rank ahead of the
            // live one, not just appear.
            Assert.Equal(new[] { "/watch?v=NvLpaperSat", "/watch?v=NvLpaperLiv" }, info.YoutubeEntries.Select(e => e.Url));
            Assert.StartsWith("https://r1---sn-standin.googlevideo.com/videoplayback?id=NvLpaperSat&itag=18&signature=", info.YoutubeEntries[0].PlaybackUrl);
            Assert.Equal("youtube.com", info.ProviderId);
            var standard = Assert.IsType<ItunesStandardEntry>(info.StandardEntry);
            Assert.Equal("https://audio-ssl.itunes.apple.com/itunes-assets/AudioPreview/NvLpaperSat.plus.aac.p.m4a", standard.Url);
            Assert.Equal(TimeSpan.FromSeconds(6), info.Duration);
        }

        [Fact]
        public void SearcherFallsBackToTheGDataFeedWhenTheResultsPageHasNoVideo()
        {
            var info = Find(new NativeTrack { ArtistName = "Copper Tide", TrackName = "Harbor Lights", Duration = TimeSpan.FromSeconds(5) }, false);

            // Assert.Single requires the fallback to yield exactly one entry, whose title and
            // playback id are then checked.
            var entry = Assert.Single(info.YoutubeEntries);
            Assert.Equal("/watch?v=CpTharborLt", entry.Url);
            Assert.Equal("Harbor Lights (lyrics)", entry.Title);
            Assert.Contains("id=CpTharborLt", entry.PlaybackUrl);
        }

        [Fact]
        public void SearcherReportsATrackWithoutVideoAsError()
        {
            // A track that nothing matches must end in ErrorOccured, so Search returns the
            // exception. Its type must be exactly Exception and its message must match word for
            // word.
            var outcome = Search(new YoutubeContentSearcher(YoutubeContentSearchContext.CreateDefault(new ContextSearchSettings())),
                new NativeTrack { ArtistName = "Nobody Known", TrackName = "Unheard Song", Duration = TimeSpan.FromSeconds(5) });

            Assert.Equal("YoutubeApiVideoEntriesProvider: no results found", Assert.IsType<Exception>(outcome).Message);
        }

        [Fact]
        public void SearcherStoppedAtOnceRaisesCancelledAndSearchesAgain()
        {
            // Reading WebServer.Shared runs its initialization before Start, because this test
            // calls Start itself instead of going through Search.
            _ = WebServer.Shared;
            var track = new NativeTrack { ArtistName = "Nova Lights", TrackName = "Paper Satellites", Duration = TimeSpan.FromSeconds(6) };
            var searcher = new YoutubeContentSearcher(YoutubeContentSearchContext.CreateDefault(new ContextSearchSettings()));
            var cancelled = new ManualResetEvent(false);
            var completed = false;
            searcher.Cancelled += (sender, e) => cancelled.Set();
            searcher.Completed += (sender, searched, results) => completed = true;

            // Stop follows Start at once, so the search must end in Cancelled and never in
            // Completed.
            searcher.Start(track);
            searcher.Stop();

            Assert.True(cancelled.WaitOne(Timeout));
            Assert.False(completed);
            // The stopped searcher is reused: a second search on it must complete with a result
            // list, not fail or hang.
            Assert.IsAssignableFrom<IEnumerable<IContentInfo>>(Search(searcher, track));
        }

        [Fact]
        public void LastFmContentSearcherFindsTheVideoOfALastFmTrack()
        {
            // Both patterns pull a video id out of the search page markup with their first capture
            // group. One reads a watch link's href, the other a videoRenderer JSON block.
            var patterns = new List<string> { @"href=""(?>https:\/\/www\.youtube\.com)?\/watch\?v=(.*?)""", @"""videoRenderer"".+?videoId"":""(.+?)""" };
            // The extractor given to LastFmTrackFromWeb applies the patterns above to the search
            // markup to find the track's video id.
            var track = new LastFmTrackFromWeb("https://www.last.fm/music/Nova+Lights/_/Glass+Harbor",
                new YoutubeSearchMarkupVideoIdExtractor(new YoutubeSearchUrlFormatter(), patterns), "Nova Lights", "Glass Harbor");

            var outcome = Search(new LastFmContentSearcher(YoutubeContentSearchContext.CreateDefault(new ContextSearchSettings())), track);

            var info = Assert.IsType<YoutubeContentInfo>(Assert.Single(Assert.IsAssignableFrom<IEnumerable<IContentInfo>>(outcome)));
            // The Last.fm-based result must carry rank 0.99, compared exactly.
            Assert.Equal(0.99, info.Rank);
            Assert.Equal("/watch?v=NvLglassHrb", Assert.Single(info.YoutubeEntries).Url);
            Assert.Contains("id=NvLglassHrb", info.YoutubeEntries[0].PlaybackUrl);
        }

        [Fact]
        public void UrlInfoSearcherGivesTheTrackOfAVideo()
        {
            _ = WebServer.Shared;
            // The URL searcher is given a running dispatcher thread before it starts.
            StartGuiThread();
            var searcher = new YoutubeUrlInfoSearcher(new YoutubeUrlTrackInfoLastFmProvider(new LastFmRequestGenerator()));
            // Initialize returns the result object before the search runs; its Results are only
            // read after Completed has fired.
            var result = searcher.Initialize(YoutubeVideoPageUrlRecognizer.Recognize("https://www.youtube.com/watch?v=NvLpaperSat"));
            var done = new ManualResetEvent(false);
            searcher.Completed += (sender, e) => done.Set();

            searcher.Start();

            Assert.True(done.WaitOne(Timeout));
            var track = Assert.IsType<YoutubeUrlTrack>(Assert.Single(result.Results));
            Assert.Equal("NvLpaperSat", track.VideoId);
            Assert.Equal("www.youtube.com", track.ArtistName);
            Assert.Equal("Paper Satellites", track.TrackName);
            Assert.Equal(TimeSpan.FromSeconds(6), track.Duration);
        }

        #endregion

        #region Download

        [Fact]
        public void DownloadWritesTheVideosAudioAsMp3BesideAnExistingFile()
        {
            var track = new NativeTrack { ArtistName = "Nova Lights", TrackName = "Glass Harbor", Duration = TimeSpan.FromSeconds(7) };
            var folder = TempFolder();
            // A file with the target name already exists, so the download must choose another
            // name: Glass Harbor.mp3 is taken and Glass Harbor_1.mp3 is expected.
            File.WriteAllText(Path.Combine(folder, "Glass Harbor.mp3"), "taken");
            var states = new List<ContentDownloaderState>();

            var download = Download(Find(track, false), track, Path.Combine(folder, "Glass Harbor.mp3"), typeof(FirstTrackSelector), states, null);

            // Exactly two state changes are expected, Working then Finished, with nothing in
            // between.
            Assert.Equal(new[] { ContentDownloaderState.Working, ContentDownloaderState.Finished }, states.ToArray());
            Assert.Equal(Path.Combine(folder, "Glass Harbor_1.mp3"), download.TargetPath);
            // ffmpeg with -v error, decoding to the null format, prints nothing for a file it
            // decodes cleanly, so any output fails the test.
            Assert.Equal("", Run("ffmpeg", "-v error -i \"" + download.TargetPath + "\" -f null -"));
            Assert.Equal("mp3", Run("ffprobe", "-v error -show_entries format=format_name -of csv=p=0 \"" + download.TargetPath + "\""));
            var seconds = Run("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + download.TargetPath + "\"");
            // ffprobe prints the duration with a dot, hence InvariantCulture. The range 6.9 to 7.2
            // allows a small difference from the track's 7 seconds.
            Assert.InRange(double.Parse(seconds, CultureInfo.InvariantCulture), 6.9, 7.2);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DownloadStoppedAtOnceEndsCanceled()
        {
            var track = new NativeTrack { ArtistName = "The Granite Owls", TrackName = "Quarry Song", Duration = TimeSpan.FromSeconds(6) };
            var folder = TempFolder();
            var states = new List<ContentDownloaderState>();

            // Stop is called through the started callback right after Add, before the download can
            // finish.
            Download(Find(track, false), track, Path.Combine(folder, "Quarry Song.mp3"), typeof(FirstTrackSelector), states, d => d.Stop());

            Assert.Equal(ContentDownloaderState.Canceled, states.Last());
            // A canceled download must leave no file in its folder, not even a partial one.
            Assert.Empty(Directory.GetFiles(folder));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DownloadOfAVideoWithoutMediaEndsWithError()
        {
            var track = new NativeTrack { ArtistName = "Lost Tape", TrackName = "Missing Media", Duration = TimeSpan.FromSeconds(5) };
            var folder = TempFolder();
            var states = new List<ContentDownloaderState>();

            Download(Find(track, false), track, Path.Combine(folder, "Missing Media.mp3"), typeof(FirstTrackSelector), states, null);

            // A video without media still passes through Working before it ends in
            // FinishedWithError.
            Assert.Equal(new[] { ContentDownloaderState.Working, ContentDownloaderState.FinishedWithError }, states.ToArray());
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FingerprintSelectorPicksTheVideoThatSoundsLikeTheItunesPreview()
        {
            var track = new NativeTrack { ArtistName = "Nova Lights", TrackName = "Neon Rain", Duration = TimeSpan.FromSeconds(5) };
            var folder = TempFolder();
            var states = new List<ContentDownloaderState>();
            YoutubeContentDownloader downloader = null;

            // The callback only keeps the downloader, so the chosen entry can be read once the
            // download has ended.
            Download(Find(track, true), track, Path.Combine(folder, "Neon Rain.mp3"), typeof(Selector), states, d => downloader = (YoutubeContentDownloader)d);

            // The default context converts the tracks to WAV for fpcalc; the MP3 step opens the
            // chosen track with the AAC decoder, so the end state is not checked here.
            Assert.Equal("/watch?v=NvLneonRain", downloader.YoutubeVideoEntry.Url);
            Assert.Equal(ContentSelectorInfo.YoutubetWithStandard, downloader.YoutubeVideoEntry.ContentSelectorInfo);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FingerprintsAccumulatorKeepsWorkingAfterAnEntryJoinsAnEarlierGroup()
        {
            // The comparer gives 0 for the pairs 1-2, 0-3, 1-3, 2-3 and 0-4 and 2 for every other
            // pair, against a threshold of 1.0.
            var accumulator = new FingerprintsAccumulator(new PairComparer("1-2", "0-3", "1-3", "2-3", "0-4"), 1.0f);
            var entries = Enumerable.Range(0, 5).Select(i => new YoutubeVideoEntry { Url = "/watch?v=" + i }).ToArray();

            // Each entry's fingerprint is its index. Entry 2 is similar only to 1, so it joins an
            // earlier entry, yet null must still come back. Entry 3 is similar to 0, 1 and 2, and
            // entries[1] is the expected answer. Entry 4, similar only to 0, must give null again.
            Assert.Null(accumulator.CheckAndAccumulate(entries[0], 0));
            Assert.Null(accumulator.CheckAndAccumulate(entries[1], 1));
            Assert.Null(accumulator.CheckAndAccumulate(entries[2], 2));
            Assert.Same(entries[1], accumulator.CheckAndAccumulate(entries[3], 3));
            Assert.Null(accumulator.CheckAndAccumulate(entries[4], 4));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Fingerprints are numbers; the listed pairs are similar.
        /// </summary>
        private class PairComparer : SolraVio.Downloader.YoutubeContentSearcher.Fingerprints.IFingerprintsComparer
        {
            /// <summary>
            /// Holds pair keys written as "a-b". Compare looks up both orders, so a pair needs to
            /// be listed only once.
            /// </summary>
            private readonly HashSet<string> _similar;

            public PairComparer(params string[] similar)
            {
                _similar = new HashSet<string>(similar);
            }

            public float Compare(object first, object second)
            {
                // The two results, 0 and 2, lie on opposite sides of the 1.0 threshold used above.
                return _similar.Contains(first + "-" + second) || _similar.Contains(second + "-" + first) ? 0f : 2f;
            }
        }

        /// <summary>
        /// The content the program's YouTube searcher finds for a track.
        /// </summary>
        private static YoutubeContentInfo Find(ITrack track, bool standardEntry)
        {
            // Standard-entry search is off unless requested; callers that pass true expect an
            // iTunes reference entry in the result.
            var searcher = new YoutubeContentSearcher(YoutubeContentSearchContext.CreateDefault(new ContextSearchSettings()))
            {
                IsStandardEntrySearchingEnabled = standardEntry
            };
            var outcome = Search(searcher, track);
            // Fails unless the outcome is a result list holding exactly one YoutubeContentInfo; an
            // exception outcome already fails IsAssignableFrom.
            return Assert.IsType<YoutubeContentInfo>(Assert.Single(Assert.IsAssignableFrom<IEnumerable<IContentInfo>>(outcome)));
        }

        /// <summary>
        /// Runs a search: the results of Completed, or the exception of ErrorOccured.
        /// </summary>
        private static object Search(IContentSearcher searcher, ITrack track)
        {
            _ = WebServer.Shared;
            object outcome = null;
            var done = new ManualResetEvent(false);
            // Both handlers are attached before Start so an early event is not missed. Each sets
            // outcome before done, so the read after the wait sees the value.
            searcher.Completed += (sender, searched, results) => { outcome = results; done.Set(); };
            searcher.ErrorOccured += (sender, exception, searched) => { outcome = exception; done.Set(); };
            searcher.Start(track);
            Assert.True(done.WaitOne(Timeout));
            return outcome;
        }

        /// <summary>
        /// Downloads the content through the download manager, with the YouTube downloader 011's
        /// download context makes (the given selector), recording its states until it ends.
        /// </summary>
        private static Download Download(YoutubeContentInfo info, ITrack track, string target, Type selector,
                                         List<ContentDownloaderState> states, Action<IContentDownloader> started)
        {
            // Forces MakeEntryAssembly to run once, so fpcalc.exe is in place before any
            // downloader is built.
            Assert.NotNull(EntryFolder.Value);
            // The factory maps the provider id "youtube.com", which the searcher reports, to a
            // builder of YoutubeContentDownloader. FirstTrackSelector gets the longer Create
            // overload with false and 5; any other selector gets the two-argument one.
            var manager = new DownloadManager(new DownloaderFactory(new Dictionary<string, Func<Download, IContentDownloader>>
            {
                {
                    "youtube.com", added => new YoutubeContentDownloader(added, selector == typeof(FirstTrackSelector)
                        ? YoutubeContentDownloadContext.Create(typeof(RemoteMp4AudioExtractor), typeof(FirstTrackSelector), false, 5)
                        : YoutubeContentDownloadContext.Create(typeof(RemoteMp4AudioExtractor), selector))
                }
            }));
            var ended = new ManualResetEvent(false);
            // Hooks PropertyChanged on each added download's downloader, so every State change is
            // recorded.
            manager.DownloadAdded += added =>
            {
                added.Downloader.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName != "State")
                    {
                        return;
                    }
                    var state = ((IContentDownloader)sender).State;
                    // The lock guards the list, since state changes may be raised on other threads
                    // while the test thread reads the list later.
                    lock (states)
                    {
                        states.Add(state);
                    }
                    // Finished, FinishedWithError and Canceled are the end states; any one of them
                    // releases the wait below.
                    if (state == ContentDownloaderState.Finished || state == ContentDownloaderState.FinishedWithError || state == ContentDownloaderState.Canceled)
                    {
                        ended.Set();
                    }
                };
            };
            var download = new Download { Info = info, Track = track, TargetPath = target };

            manager.Add(download);
            // started runs right after Add, so a Stop here acts before the download can get far.
            started?.Invoke(download.Downloader);

            Assert.True(ended.WaitOne(Timeout));
            return download;
        }

        private static string TempFolder()
        {
            // A new Guid in the name gives each call a folder of its own, so tests never share
            // files.
            var folder = Path.Combine(Path.GetTempPath(), "yct-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The output of a program that must succeed.
        /// </summary>
        private static string Run(string program, string arguments)
        {
            // Both output streams are redirected, so the caller sees error text as well as normal
            // output.
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Standard output and standard error are joined, so ffmpeg's error messages appear
                // in the text the tests compare.
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit code fails the test, so a returned string always comes from a
                // successful run.
                Assert.Equal(0, process.ExitCode);
                return output.Trim();
            }
        }

        /// <summary>
        /// The test host has no entry assembly, beside which the download context looks for
        /// fpcalc.exe: this makes an empty program in a folder of its own, with Debian's fpcalc as
        /// fpcalc.exe beside it, and executes it in the test domain, which makes it the entry
        /// assembly.
        /// </summary>
        private static string MakeEntryAssembly()
        {
            var folder = TempFolder();
            var name = new AssemblyName("YoutubeContentTestsEntry");
            // AssemblyBuilderAccess.Save allows the dynamic assembly to be written into folder as
            // an .exe file.
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, folder);
            var type = builder.DefineDynamicModule(name.Name, name.Name + ".exe").DefineType("Entry");
            // Main consists of a single ret, so executing the assembly only makes it the domain's
            // entry assembly and has no other effect.
            var main = type.DefineMethod("Main", MethodAttributes.Static | MethodAttributes.Public, typeof(void), Type.EmptyTypes);
            main.GetILGenerator().Emit(OpCodes.Ret);
            type.CreateType();
            builder.SetEntryPoint(main);
            builder.Save(name.Name + ".exe");
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(folder, name.Name + ".exe"));

            var fpcalc = Path.Combine(folder, "fpcalc.exe");
            // fpcalc.exe is a shell script that passes every argument on to the fpcalc found on
            // the PATH, so the .exe name the download context looks for reaches that program.
            File.WriteAllText(fpcalc, "#!/bin/sh\nexec fpcalc \"$@\"\n");
            // The script has to be executable to be started; waiting for chmod ensures this before
            // the folder is returned.
            Process.Start("chmod", "+x \"" + fpcalc + "\"").WaitForExit();
            return folder;
        }

        /// <summary>
        /// Runs a WPF dispatcher on a thread of its own as the program's interface thread.
        /// </summary>
        internal static void StartGuiThread()
        {
            lock (GuiThreadLock)
            {
                // A dispatcher instance that already exists means an earlier call started the GUI
                // thread, so no second thread is made.
                if (GuiThreadDispatcher.Instance != null)
                {
                    return;
                }
                var ready = new ManualResetEvent(false);
                // The thread is marked as a background thread, so the endless Dispatcher.Run does
                // not keep the test process alive.
                new Thread(() =>
                {
                    // Initialization runs on the new thread itself before Dispatcher.Run takes
                    // that thread over. ready is set between the two, so the caller goes on only
                    // after initialization is done.
                    GuiThreadDispatcher.InitializeInGuiThread();
                    ready.Set();
                    Dispatcher.Run();
                }) { IsBackground = true }.Start();
                Assert.True(ready.WaitOne(Timeout));
            }
        }

        #endregion
    }
}
