/*
 * Tests of the local music storage: a FileSearcherService scans a temp music folder into a
 * database under a data folder of the test's own, and GetTracks ranks the files whose tags come
 * close to an artist, album, title and duration. Scan restarts the service on the folder and
 * blocks until UpdateCompletedEvent fires, so each query sees a finished scan. The last test
 * drives LocalMusicSearcher, which turns a found file, or a track that already names a local file,
 * into a single token. Each test has a fresh directory that Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SolraVio.Interface;
using SolraVio.LocalMusicStorage;
using Xunit;

namespace SolraVio.Tests
{
    public class LocalMusicStorageTests : IDisposable
    {
        // The storage lowercases the paths it keeps, so every name here is lowercase.
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "localmusicstoragetests_" + Guid.NewGuid().ToString("N"));
        private readonly string _music;

        public LocalMusicStorageTests()
        {
            // The music folder has a sub folder, so the near.mp3 placed there is found only if the
            // scan goes into subfolders.
            _music = Path.Combine(_dir, "music");
            Directory.CreateDirectory(Path.Combine(_music, "sub"));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Opens the service on a database of this test's own (the storage keeps it under the local
        /// application data folder, XDG_DATA_HOME under Mono).
        /// </summary>
        private FileSearcherService CreateService()
        {
            PlaylistParserTests.InitBass();
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The test relies on the database place being read while Create runs; finally puts the
            // old value back even if Create throws.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
            try
            {
                return FileSearcherService.Create();
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            }
        }

        private void Scan(FileSearcherService service)
        {
            using (var done = new ManualResetEventSlim())
            {
                EventHandler handler = (sender, e) => done.Set();
                // Hooked before Start so a scan that finishes quickly still sets the event; Stop
                // first ends any scan already running.
                service.UpdateCompletedEvent += handler;
                service.Stop();
                service.Start(_music);
                Assert.True(done.Wait(60000));
                service.UpdateCompletedEvent -= handler;
            }
        }

        [Fact]
        public void ScanFindsTracksByNearNamesAndForgetsDeletedFiles()
        {
            string exact = Path.Combine(_music, "exact.mp3");
            string near = Path.Combine(_music, "sub", "near.mp3");
            // exact matches every field; near differs in artist, album, title and one second of
            // length, so it must rank lower; other.mp3 and notes.txt must not be returned at all.
            PlaylistParserTests.MakeMp3(exact, "Queen", "A Night at the Opera", "Bohemian Rhapsody", 3);
            PlaylistParserTests.MakeMp3(near, "Queens", "Opera", "Bohemian Rhapsodie", 2);
            PlaylistParserTests.MakeMp3(Path.Combine(_music, "other.mp3"), "Abba", "Arrival", "Dancing Queen", 3);
            File.WriteAllText(Path.Combine(_music, "notes.txt"), "not audio");

            using (var service = CreateService())
            {
                Scan(service);
                List<LocalMusicStorageDB.LocalTrackDB> tracks = service.GetTracks("Queen", "A Night at the Opera", "Bohemian Rhapsody", TimeSpan.FromSeconds(3));
                // Results come in falling rank, exact before near.
                Assert.Equal(new[] { exact, near }, tracks.Select(x => x.Path));
                Assert.True(tracks[0].Rank > tracks[1].Rank);
                Assert.Equal(3, (int)Math.Round(tracks[0].Duration.TotalSeconds));
                Assert.InRange(tracks[0].Bitrate, 120, 136);

                File.Delete(exact);
                Scan(service);
                // With exact.mp3 gone and rescanned, a query with an empty album still finds the
                // near file.
                Assert.Equal(new[] { near }, service.GetTracks("Queen", "", "Bohemian Rhapsody", TimeSpan.FromSeconds(3)).Select(x => x.Path));
            }
        }

        [Fact]
        public void GetTracksRescansAfterAFinishedScanWhenAFileIsMissing()
        {
            string exact = Path.Combine(_music, "exact.mp3");
            PlaylistParserTests.MakeMp3(exact, "Queen", "A Night at the Opera", "Bohemian Rhapsody", 3);
            using (var service = CreateService())
            {
                Scan(service);
                File.Delete(exact);
                using (var done = new ManualResetEventSlim())
                {
                    EventHandler handler = (sender, e) => done.Set();
                    service.UpdateCompletedEvent += handler;
                    // The stale entry is still returned once, while the missing file sets off a
                    // rescan; after that scan completes the entry is gone.
                    Assert.Single(service.GetTracks("Queen", "", "Bohemian Rhapsody", TimeSpan.FromSeconds(3)));
                    Assert.True(done.Wait(60000));
                    service.UpdateCompletedEvent -= handler;
                }
                Assert.Empty(service.GetTracks("Queen", "", "Bohemian Rhapsody", TimeSpan.FromSeconds(3)));
            }
        }

        [Fact]
        public void GetTracksFindsANearArtistBehindAnExactArtistWithAnotherTitle()
        {
            string near = Path.Combine(_music, "near.mp3");
            // A file with the exact artist but another title must not push out the file with a
            // near artist and the exact title.
            PlaylistParserTests.MakeMp3(Path.Combine(_music, "other.mp3"), "Queen", "Jazz", "Dancing Days", 3);
            PlaylistParserTests.MakeMp3(near, "Queens", "Opera", "Bohemian Rhapsody", 3);
            using (var service = CreateService())
            {
                Scan(service);
                Assert.Equal(new[] { near }, service.GetTracks("Queen", "", "Bohemian Rhapsody", TimeSpan.FromSeconds(3)).Select(x => x.Path));
            }
        }

        private static ITrackToken SearchOne(LocalMusicSearcher searcher, Track track)
        {
            // Stays null when ErrorOccured fires instead of Completed, which fails the NotNull
            // check below.
            List<ITrackToken> found = null;
            using (var done = new ManualResetEventSlim())
            {
                searcher.Completed += (sender, tokens) => { found = tokens.ToList(); done.Set(); };
                searcher.ErrorOccured += (sender, e) => done.Set();
                searcher.StartSearch(track);
                Assert.True(done.Wait(30000));
            }
            Assert.NotNull(found);
            return Assert.Single(found);
        }

        [Fact]
        public void LocalMusicSearcherGivesTheLocalFilesToken()
        {
            string file = Path.Combine(_music, "song.mp3");
            PlaylistParserTests.MakeMp3(file, "Nirvana", "Nevermind", "Lithium", 2);

            using (var service = CreateService())
            {
                Scan(service);
                // The query uses lowercase names and a duration in seconds; a rank between 0.9 and
                // 1.0 shows a near-perfect match of the file's tags.
                ITrackToken token = SearchOne(new LocalMusicSearcher("local"), new Track { TrackName = "lithium", Duration = 2, RelatedArtist = new Artist { ArtistName = "nirvana" }, RelatedAlbum = new Album { AlbumName = "nevermind" } });
                Assert.Equal(file, token.Url);
                Assert.Equal(2L, token.Duration);
                Assert.Equal("local", token.ContentProviderId);
                Assert.InRange(token.Rank, 0.9, 1.0);

                // A track that already names a local file is its own token.
                string url = new Uri(Path.Combine(_dir, "elsewhere.mp3")).AbsoluteUri;
                // The token keeps the track's URL and its duration of 7 and ranks exactly 1.0,
                // without any scan result involved.
                token = SearchOne(new LocalMusicSearcher("local"), new Track { Url = url, Duration = 7 });
                Assert.Equal(url, token.Url);
                Assert.Equal(7L, token.Duration);
                Assert.Equal(1.0, token.Rank);
            }
        }
    }
}
