/*
 * Checks how the program handles being started. CommandLineArgumentParser must turn a share-link
 * argument into a track, or give null for anything else. SingleInstance must hand a later start's
 * arguments to the first running instance. ShareLink builds the link query that each parser test
 * feeds in. RunSecondInstance launches the probe in a process of its own, so a real second start
 * reaches the first instance's listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FlawlessCode;
using SolraVio.Downloader.InfoSearch.Models;
using SolraVio.Downloader.UI;
using SolraVio.Downloader.YoutubeContentSearcher.InfoSearcher;
using Xunit;

namespace SolraVio.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The query of a share link as SharingClient writes it: each value URL-escaped.
        /// </summary>
        private static string ShareLink(string artist, string track, string album, string year, string duration, string videoId, string cover)
        {
            // Every value goes through Uri.EscapeDataString, so an '&', '?' or '/' in a name
            // cannot split or end the query. Names such as 'Nova & Lights' or 'City/Nights' only
            // match if the parser unescapes them.
            return "http://www.musicshare.example/share/get_url.php?artist_name=" + Uri.EscapeDataString(artist)
                + "&track_name=" + Uri.EscapeDataString(track)
                + "&album_name=" + Uri.EscapeDataString(album)
                + "&album_year=" + Uri.EscapeDataString(year)
                + "&duration=" + Uri.EscapeDataString(duration)
                + "&video_id=" + Uri.EscapeDataString(videoId)
                + "&cover_url=" + Uri.EscapeDataString(cover);
        }

        [Fact]
        public void ASharedTrackOnTheCommandLineGivesTheTrack()
        {
            var parser = new CommandLineArgumentParser();
            var link = ShareLink("Nova & Lights", "Neon Rain?", "City/Nights", "2011", "205.5", "NvLneonRain", "http://covers.example/neon.jpg");

            // The link comes after a flag, so a track is expected even when the share link is not
            // the first argument.
            var track = parser.CheckAndProcessArguments(new[] { "--minimized", link });

            // With both a video id and a year present, the parser must produce a YoutubeUrlTrack.
            // The next test shows that a plain Track is expected when both are missing.
            var shared = Assert.IsType<YoutubeUrlTrack>(track);
            Assert.Equal("Nova & Lights", shared.ArtistName);
            Assert.Equal("Neon Rain?", shared.TrackName);
            Assert.Equal("City/Nights", shared.AlbumName);
            Assert.Equal(2011, shared.AlbumYear);
            // The duration is in seconds with a fraction: "205.5" must become 205.5 seconds, not
            // 205 or 2055.
            Assert.Equal(TimeSpan.FromSeconds(205.5), shared.Duration);
            Assert.Equal("NvLneonRain", shared.VideoId);
            Assert.Equal("http://covers.example/neon.jpg", shared.CoverUrl);
        }

        [Fact]
        public void ASharedTrackWithoutYearOrVideoIsAPlainTrackAndTheCultureCommaIsRead()
        {
            var parser = new CommandLineArgumentParser();

            // Year "0", an empty album and an empty video id mean missing values. "205,5" uses a
            // comma as decimal separator and must still read as 205.5 seconds.
            var track = parser.CheckAndProcessArguments(new[] { ShareLink("Nova Lights", "Neon Rain", "", "0", "205,5", "", "http://covers.example/neon.jpg") });

            Assert.IsType<Track>(track);
            // Year 0 and the empty album name must both come back as null, not as 0 and an empty
            // string.
            Assert.Null(track.AlbumYear);
            Assert.Null(track.AlbumName);
            Assert.Equal(TimeSpan.FromSeconds(205.5), track.Duration);
        }

        [Fact]
        public void AnArgumentThatIsNoSharedTrackGivesNull()
        {
            var parser = new CommandLineArgumentParser();

            // Each call must give null: a local file path, a link on the share host without the
            // share query, a share link whose track name is empty, and no arguments at all.
            Assert.Null(parser.CheckAndProcessArguments(new[] { "--minimized", "/home/user/music/Neon Rain.mp3" }));
            Assert.Null(parser.CheckAndProcessArguments(new[] { "http://www.musicshare.example/?id=42" }));
            Assert.Null(parser.CheckAndProcessArguments(new[] { ShareLink("Nova Lights", "", "", "0", "0", "", "") }));
            Assert.Null(parser.CheckAndProcessArguments(new string[0]));
        }

        [Fact]
        public void ASecondInstanceIsNotTheFirstAndItsArgumentsReachTheFirst()
        {
            // A new Guid for each run gives this test an application id that no other process
            // uses.
            var appId = Guid.NewGuid();
            var first = new SingleInstance(appId);
            string received = null;
            var done = new ManualResetEventSlim();
            // The handler may run on the listener's thread, so done tells the test when received
            // has been written.
            first.ArgumentsReceived += (sender, args) =>
            {
                received = args.Data;
                done.Set();
            };
            // Listening starts before the probe process is launched, so the first instance is
            // ready when the probe sends its arguments.
            first.ListenForArgumentsFromSuccessiveInstances();

            var exitCode = RunSecondInstance(appId, "--open", "Neon Rain");

            Assert.True(first.IsFirstInstance);
            Assert.Equal(0, exitCode);
            Assert.True(done.Wait(10000));
            // The probe's arguments arrive joined by single spaces: "--open" and "Neon Rain"
            // become "--open Neon Rain".
            Assert.Equal("--open Neon Rain", received);
        }

        /// <summary>
        /// Runs SingleInstanceProbe, a later start of the program in its own process; its exit
        /// code is 0 when it found a first instance and passed its arguments on.
        /// </summary>
        private static int RunSecondInstance(Guid appId, params string[] args)
        {
            // The probe executable is looked for in the folder of the test assembly.
            var probe = Path.Combine(Path.GetDirectoryName(typeof(StartTests).Assembly.Location), "SingleInstanceProbe.exe");
            // Each argument is wrapped in double quotes so "Neon Rain" stays one argument; the
            // Guid goes first, unquoted. For example: <guid> "--open" "Neon Rain".
            var arguments = appId + " \"" + string.Join("\" \"", args) + "\"";
            // When the Mono runtime type exists, the probe is started through the mono command,
            // with its quoted path ahead of the arguments. Otherwise the .exe is started directly.
            var onMono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(onMono ? "mono" : probe, onMono ? "\"" + probe + "\" " + arguments : arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(start))
            {
                // Waits at most 30 seconds, so a probe that hangs fails the test here instead of
                // blocking the run.
                Assert.True(process.WaitForExit(30000));
                return process.ExitCode;
            }
        }
    }
}
