/*
 * Tests the playlist parsers for M3U, ASX, FPL, AIMPPL and both KPL formats, plus FileTagParser.
 * Each test writes its playlist into a per-instance temp folder, then runs the asynchronous parser
 * until its completion or error event. Track paths are compared as full paths under that folder.
 * When a playlist gives no name, artist and title come from an "Artist - Title" file name with
 * duration 0. The tag test builds a real mp3 with ffmpeg, which must be on the PATH, and starts
 * the audio library first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SolraVio.PlaylistParser;
using Un4seen.Bass;
using Xunit;

namespace SolraVio.Tests
{
    public class PlaylistParserTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder; Dispose
        /// deletes it recursively.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "PlaylistParserTests_" + Guid.NewGuid().ToString("N"));

        public PlaylistParserTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string Write(string name, string text, Encoding encoding)
        {
            string path = Path.Combine(_dir, name);
            // The encoding passed decides the bytes on disk: UTF8Encoding(false) writes no byte
            // order mark, while Encoding.Unicode writes UTF-16 with one.
            File.WriteAllText(path, text, encoding);
            return path;
        }

        /// <summary>
        /// Starts the audio library as the program does at its start; a second start is refused
        /// and changes nothing.
        /// </summary>
        internal static void InitBass()
        {
            // Device 0 is the library's no-sound device, so the start works on machines without an
            // audio output.
            Bass.BASS_Init(0, 48000, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);
        }

        internal static void MakeMp3(string path, string artist, string album, string title, int seconds)
        {
            // A 440 Hz stereo sine of the given length at 128 kbps with artist, album and title
            // tags; -y overwrites an existing file. Values are placed inside double quotes, so
            // they must not contain one.
            var info = new ProcessStartInfo("ffmpeg", string.Format("-v error -y -f lavfi -i sine=frequency=440:duration={0} -ac 2 -b:a 128k -metadata artist=\"{1}\" -metadata album=\"{2}\" -metadata title=\"{3}\" \"{4}\"", seconds, artist, album, title, path))
            {
                UseShellExecute = false
            };
            using (var process = Process.Start(info))
            {
                // A 30 s bound and exit code 0 make a missing or failing ffmpeg fail the test
                // instead of hanging it.
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// Both handlers are attached before Start so an event raised at once is not lost. The
        /// status starts as Unexpected, so a run that signals nothing useful cannot pass as
        /// Succeeded. The event wait orders the handler's write before the return.
        /// </summary>
        private static PlaylistParserStatus Run(BaseParser parser)
        {
            var status = PlaylistParserStatus.Unexpected;
            using (var done = new ManualResetEventSlim())
            {
                parser.Completed += sender => { status = PlaylistParserStatus.Succeeded; done.Set(); };
                parser.ErrorOccurred += (sender, e) => { status = e.Status; done.Set(); };
                Assert.True(parser.Start());
                Assert.True(done.Wait(10000));
            }
            return status;
        }

        private void AssertTrack(LocalTrack track, string file, string artist, string title, string album, int seconds)
        {
            // The expected path is joined to the temp folder, so relative entries must be resolved
            // against the playlist's own folder.
            Assert.Equal(Path.Combine(_dir, file), track.Path);
            Assert.Equal(artist, track.Artist);
            Assert.Equal(title, track.Title);
            Assert.Equal(album, track.Album);
            Assert.Equal(TimeSpan.FromSeconds(seconds), track.Duration);
        }

        [Fact]
        public void M3UAndM3U8GiveTracksWithExtinf()
        {
            // Here the first entry's #EXTINF gives 88 s and an "Artist - Title" name; the blank
            // line is skipped; the second entry has no #EXTINF, so its name comes from the file
            // name, its length is 0, and its backslash path resolves into the sub folder.
            var m3u = new M3UParser(Write("list.m3u", "#EXTM3U\n#EXTINF:88,Tandra - Tribute To Misha 2009\nTandra - Tribute To Misha 2009.mp3\n\nsub\\Adam Ellis - Reality.mp3\n", Encoding.ASCII));
            Assert.Equal(PlaylistParserStatus.Succeeded, Run(m3u));
            Assert.Equal(2, m3u.Tracks.Count);
            AssertTrack(m3u.Tracks[0], "Tandra - Tribute To Misha 2009.mp3", "Tandra", "Tribute To Misha 2009", "", 88);
            AssertTrack(m3u.Tracks[1], Path.Combine("sub", "Adam Ellis - Reality.mp3"), "Adam Ellis", "Reality", "", 0);

            // The .m3u8 file has no byte order mark, yet its Cyrillic name must come back intact.
            var m3u8 = new M3UParser(Write("list.m3u8", "#EXTINF:200,Кино - Группа крови\nкино.mp3\n", new UTF8Encoding(false)));
            Assert.Equal(PlaylistParserStatus.Succeeded, Run(m3u8));
            AssertTrack(m3u8.Tracks.Single(), "кино.mp3", "Кино", "Группа крови", "", 200);
        }

        [Fact]
        public void M3UExtinfOfARejectedLineIsNotCarriedOver()
        {
            // The .txt line is rejected, and its #EXTINF must not attach to the next track: the
            // song keeps length 0 and its name from the file name.
            var parser = new M3UParser(Write("slip.m3u", "#EXTINF:100,Wrong - Carried\nnot a track.txt\nRight - Song.mp3\n", Encoding.ASCII));
            Assert.Equal(PlaylistParserStatus.Succeeded, Run(parser));
            AssertTrack(parser.Tracks.Single(), "Right - Song.mp3", "Right", "Song", "", 0);
        }

        [Fact]
        public void M3UTakesUpperCaseExtensions()
        {
            // Only the extension's case differs from the other tests, so the check for audio
            // extensions has to ignore case.
            var parser = new M3UParser(Write("upper.m3u", "Loud - Song.MP3\n", Encoding.ASCII));
            Assert.Equal(PlaylistParserStatus.Succeeded, Run(parser));
            AssertTrack(parser.Tracks.Single(), "Loud - Song.MP3", "Loud", "Song", "", 0);
        }

        [Fact]
        public void AsxGivesTracks()
        {
            string absolute = Path.Combine(_dir, "B - b.mp3");
            // The second href is an absolute file URI, built from the same path expected back, and
            // it has no Title, so its name comes from the file name; ASX tracks leave the album
            // null, not empty.
            var parser = new AsxParser(Write("list.asx", "<ASX version=\"3.0\">\n<Entry><Title>Artist A - Title A</Title><Ref href=\"a.mp3\"/></Entry>\n<Entry><Ref href=\"" + new Uri(absolute).AbsoluteUri + "\"/></Entry>\n</ASX>", Encoding.UTF8));
            Assert.Equal(PlaylistParserStatus.Succeeded, Run(parser));
            Assert.Equal(2, parser.Tracks.Count);
            AssertTrack(parser.Tracks[0], "a.mp3", "Artist A", "Title A", null, 0);
            AssertTrack(parser.Tracks[1], "B - b.mp3", "B", "b", null, 0);
        }

        [Fact]
        public void FplGivesTracks()
        {
            // The file must begin with these 16 fixed bytes; the malformed case below lacks them
            // and ends with InvalidFormat.
            byte[] header = { 0xe1, 0xa0, 0x9c, 0x91, 0xf8, 0x3c, 0x77, 0x42, 0x85, 0x2c, 0x3b, 0xcc, 0x14, 0x01, 0xd3, 0xf2 };
            byte[] body = Encoding.UTF8.GetBytes("\u0001\u0002file://c - d.mp3\0\u0007\0file://sub\\e - f.mp3\0\u0003");
            string path = Path.Combine(_dir, "list.fpl");
            File.WriteAllBytes(path, header.Concat(body).ToArray());
            var parser = new FplParser(path);
            Assert.Equal(PlaylistParserStatus.Succeeded, Run(parser));
            Assert.Equal(2, parser.Tracks.Count);
            AssertTrack(parser.Tracks[0], "c - d.mp3", "c", "d", "", 0);
            AssertTrack(parser.Tracks[1], Path.Combine("sub", "e - f.mp3"), "e", "f", "", 0);
        }

        [Fact]
        public void AimpplGivesTracksAndName()
        {
            // Fields are separated by "|": file, artist, album, then title in the sixth field and
            // length in milliseconds in the seventh, so 215000 gives 215 s; the second track's
            // empty fields fall back to its file name and length 0.
            var parser = new AimpplParser(Write("list.aimppl", "#Name:My List\n#Track:0|g - h.mp3|Artist G|Album G|Rock|Title G|215000|0|1|2000|44100|320|2\n#Track:0|i - j.mp3||||||0|1|2000|44100|320|2\n", Encoding.Unicode));
            Assert.Equal(PlaylistParserStatus.Succeeded, Run(parser));
            Assert.Equal("My List", parser.PlaylistName);
            Assert.Equal(2, parser.Tracks.Count);
            AssertTrack(parser.Tracks[0], "g - h.mp3", "Artist G", "Title G", "Album G", 215);
            AssertTrack(parser.Tracks[1], "i - j.mp3", "i", "j", "", 0);
        }

        [Fact]
        public void KplIsReadAsKalliopeOrKMPlayer()
        {
            // KplParser.Create picks the parser from the content: this XML text gives a Kalliope
            // parser.
            var kalliope = KplParser.Create(Write("kalliope.kpl", "<XML>\n<File filename=\"k - l.mp3\"><Tag artist=\"Artist K\" album=\"Album K\" title=\"\"/></File>\n</XML>\n", Encoding.UTF8));
            Assert.IsType<KalliopeParser>(kalliope);
            Assert.Equal(PlaylistParserStatus.Succeeded, Run(kalliope));
            // The empty title attribute falls back to the file name's title "l", while the tag's
            // artist and album are kept.
            AssertTrack(kalliope.Tracks.Single(), "k - l.mp3", "Artist K", "l", "Album K", 0);

            // The "[playlist]" text gives the KMPlayer parser; Title1 holds "Artist - Title
            // (Album)" and Length1 40000 ms gives 40 s, while the second entry has no title and
            // uses its file name.
            var kmplayer = KplParser.Create(Write("kmplayer.kpl", "[playlist]\nFile1=m - n.mp3\nTitle1=Artist M - Title M (Album M)\nLength1=40000\nPlayed1=1\nFile2=o - p.mp3\nPlayed2=0\nNumberOfEntries=2\n", Encoding.Unicode));
            Assert.IsType<KMPlayerParser>(kmplayer);
            Assert.Equal(PlaylistParserStatus.Succeeded, Run(kmplayer));
            Assert.Equal(2, kmplayer.Tracks.Count);
            AssertTrack(kmplayer.Tracks[0], "m - n.mp3", "Artist M", "Title M", "Album M", 40);
            AssertTrack(kmplayer.Tracks[1], "o - p.mp3", "o", "p", "", 0);
        }

        [Fact]
        public void MalformedPlaylistsEndWithInvalidFormat()
        {
            // Each file fails differently: an FPL without its header, an ASX whose XML never
            // closes, and well-formed XML whose root is not ASX.
            Assert.Equal(PlaylistParserStatus.InvalidFormat, Run(new FplParser(Write("bad.fpl", "file://a - b.mp3\0", Encoding.UTF8))));
            Assert.Equal(PlaylistParserStatus.InvalidFormat, Run(new AsxParser(Write("bad.asx", "<asx><entry><ref href=\"a.mp3\"/>", Encoding.UTF8))));
            Assert.Equal(PlaylistParserStatus.InvalidFormat, Run(new AsxParser(Write("other.asx", "<smil><entry/></smil>", Encoding.UTF8))));
        }
   
        [Fact]
        public void FileTagParserReadsTagsAndLength()
        {
            string file = Path.Combine(_dir, "tagged.mp3");
            MakeMp3(file, "Кино", "Album T", "Группа крови", 3);
            var track = new LocalTrack(file);
            // The library is started before Parse; the tag and length reads in this test come
            // after it.
            InitBass();
            FileTagParser.Parse(track);
            Assert.Equal(FileTagParserStatus.Succeeded, track.TagParserStatus);
            Assert.Equal("Кино", track.Artist);
            Assert.Equal("Album T", track.Album);
            Assert.Equal("Группа крови", track.Title);
            // A 3 s tone at 128 kbps allows a little encoder padding in the length and a bitrate
            // between 120 and 140.
            Assert.InRange(track.Duration.TotalSeconds, 2.9, 3.2);
            Assert.InRange(track.Bitrate, 120, 140);

            var missing = new LocalTrack(Path.Combine(_dir, "missing.mp3"));
            FileTagParser.Parse(missing);
            // A missing file is reported through TagParserStatus, not by an exception.
            Assert.Equal(FileTagParserStatus.FileDoesntExist, missing.TagParserStatus);
        }
    }
}
