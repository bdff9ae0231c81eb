/*
 * Tests the extraction of the audio track from MP4 sources, and the web stream and watch-page
 * parser behind it. Extractions run RemoteMp4AudioExtractor with LocalFile, which opens a local
 * path as the source and builds the output by copying the chunks it is asked to download,
 * recording each chunk map for the assertions. ffprobe and ffmpeg check the temp outputs, which
 * each test deletes. Web tests read catalog media of the shared web server through the direct
 * links the parser returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Downloader.AudioExtractor.Youtube;
using WebServices;
using Xunit;

namespace SolraVio.Tests
{
    public class AudioExtractorTests
    {
        #region Extractor

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Extract_WritesTheSourceAudioAsM4a_WithMoovAfterOrBeforeMdat(bool moovFirst)
        {
            var server = WebServer.Shared;
            var source = server.MediaFile(server.Catalog.FindVideo("NvLglassHrb"));
            if (moovFirst)
            {
                // Rewriting with faststart moves the moov atom ahead of mdat without re-encoding,
                // which gives the second layout to test.
                source = server.MakeMedia("ax-faststart.mp4", "-i \"" + source + "\" -c copy -movflags +faststart");
            }
            var bytes = File.ReadAllBytes(source);
            Assert.Equal(moovFirst, AtomOffset(bytes, "moov") < AtomOffset(bytes, "mdat"));

            var output = Extract(source, new LocalFile());
            try
            {
                Assert.Equal("audio", Run("ffprobe", "-v error -show_entries stream=codec_type -of csv=p=0 \"" + output + "\"").Trim());
                // framemd5 hashes each audio packet, so equal text means the same packets in the
                // same order.
                Assert.Equal(AudioFrames(source), AudioFrames(output));
            }
            finally
            {
                File.Delete(output);
            }
        }

        [Fact]
        public void Extract_SourceOfMoreThan480AudioChunks_CopiesTheWholeSource()
        {
            var source = WebServer.Shared.MakeMedia("ax-many-chunks.mp4",
                "-f lavfi -i testsrc=size=32x32:rate=25:duration=20 -f lavfi -i sine=frequency=440:duration=20 " +
                "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac -b:a 32k -shortest");
            var downloader = new LocalFile();

            var output = Extract(source, downloader);
            try
            {
                // Whatever chunking the extractor chooses here, it asks for no more chunks than
                // MaxTasks, 4, and the output bytes equal the whole source file.
                Assert.True(downloader.Maps[0].Length <= downloader.MaxTasks);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(output));
            }
            finally
            {
                File.Delete(output);
            }
        }

        [Fact]
        public void Extract_SourceWithoutMoov_ThrowsFormatException()
        {
            var server = WebServer.Shared;
            var bytes = File.ReadAllBytes(server.MediaFile(server.Catalog.FindVideo("NvLneonRain")));
            // Overwrites the type field, four bytes after the atom's start, so no top-level atom
            // is named moov any more.
            Encoding.ASCII.GetBytes("free").CopyTo(bytes, AtomOffset(bytes, "moov") + 4);
            var source = Path.Combine(Path.GetTempPath(), "ax-nomoov-" + Guid.NewGuid() + ".mp4");
            File.WriteAllBytes(source, bytes);
            try
            {
                Assert.Throws<FormatException>(() => new RemoteMp4AudioExtractor(new LocalFile(), new LocalFile()).Extract(source, new MemoryStream()));
            }
            finally
            {
                File.Delete(source);
            }
        }

        [Fact]
        public void Extract_FullRangeUrlEndingWithClen_CopiesThatLengthAsOneChunk()
        {
            var server = WebServer.Shared;
            var source = server.MediaFile(server.Catalog.FindVideo("NvLpaperSat"));
            var downloader = new LocalFile();

            // Only the source stream uses this address; LocalFile still copies the chunks from the
            // local file given as source.
            new RemoteMp4AudioExtractor(new WebSource("http://r1.example/videoplayback?range=0-&clen=100"), downloader).Extract(source, new MemoryStream());

            // Exactly one map with exactly one chunk, and that chunk's size is the clen value,
            // 100.
            Assert.Equal(100, Assert.Single(Assert.Single(downloader.Maps)).Size);
        }

        #endregion

        #region Web stream and parser

        [Fact]
        public void WebFileStream_ReadsAndSeeksTheMediaByRanges()
        {
            var server = WebServer.Shared;
            var expected = File.ReadAllBytes(server.MediaFile(server.Catalog.FindVideo("NvLpaperSat")));
            var link = new YoutubeDirectLinkParser().GetContentDirectLink("NvLpaperSat");

            using (var stream = new WebFileStream(link, null, 4096))
            {
                Assert.Equal(expected.Length, stream.Length);
                var data = new byte[10000];
                // Seeking to the middle and then near the end checks that reads start at the
                // sought position, not at the start.
                stream.Seek(expected.Length / 2, SeekOrigin.Begin);
                Assert.Equal(data.Length, stream.Read(data, 0, data.Length));
                Assert.Equal(expected.Skip(expected.Length / 2).Take(data.Length), data);
                stream.Seek(-100, SeekOrigin.End);
                // Only 100 bytes are left after seeking 100 back from the end, so Read returns 100
                // though 10000 were asked, and then 0.
                Assert.Equal(100, stream.Read(data, 0, data.Length));
                Assert.Equal(expected.Skip(expected.Length - 100), data.Take(100));
                Assert.Equal(0, stream.Read(data, 0, data.Length));
            }

            var gone = new YoutubeDirectLinkParser().GetContentDirectLink("NoMediaVid1");
            // For a video the server has no media for, reading Length throws WebException.
            Assert.Throws<WebException>(() => new WebFileStream(gone, null, 4096).Length);
        }

        [Fact]
        public void YoutubeDirectLinkParser_ReturnsTheMp4LinkFromTheWatchPage()
        {
            DirectLinkContentType type;
            var link = new YoutubeDirectLinkParser(null).GetContentDirectLink("/watch?v=GrOquarrySg", out type);

            Assert.StartsWith("https://r1---sn-standin.googlevideo.com/videoplayback?id=GrOquarrySg&itag=18&signature=", link);
            Assert.Equal(DirectLinkContentType.VideoAndAudio, type);
        }

        [Fact]
        public void YoutubeDirectLinkParser_PageWithoutStreamMap_RaisesParsingIssue()
        {
            var issues = new List<Tuple<Uri, YoutubeIssueTypes>>();
            var parser = new YoutubeDirectLinkParser();
            parser.ParsingIssueOccured += (uri, type) => issues.Add(Tuple.Create(uri, type));
            _ = WebServer.Shared;

            // A watch page without a stream map gives a null link and raises ParsingIssueOccured
            // once, with the page's address.
            Assert.Null(parser.GetContentDirectLink("NoSuchVideo"));
            Assert.Equal(YoutubeIssueTypes.StreamMapNotFound, issues.Single().Item2);
            Assert.Contains("watch?v=NoSuchVideo", issues.Single().Item1.ToString());
        }

        #endregion

        #region Helpers

        /// <summary>
        /// LocalFile serves as the source provider here too; the caller's downloader is a separate
        /// instance so that its chunk maps can be inspected. The caller deletes the returned file.
        /// </summary>
        private static string Extract(string source, LocalFile downloader)
        {
            var output = Path.Combine(Path.GetTempPath(), "ax-" + Guid.NewGuid() + ".m4a");
            using (var destination = new FileStream(output, FileMode.Create, FileAccess.ReadWrite))
            {
                new RemoteMp4AudioExtractor(new LocalFile(), downloader).Extract(source, destination);
            }
            return output;
        }

        /// <summary>
        /// Walks the top-level MP4 atoms, each of which starts with a 4-byte big-endian size and
        /// then a 4-byte type. With bytes 00 00 00 20 at position 0, the next atom starts at 32.
        /// The uint cast keeps a size with the top bit set from going negative. A name that is not
        /// found runs the loop past the array, and it throws.
        /// </summary>
        private static long AtomOffset(byte[] bytes, string name)
        {
            long position = 0;
            while (Encoding.ASCII.GetString(bytes, (int)position + 4, 4) != name)
            {
                position += (uint)(bytes[position] << 24 | bytes[position + 1] << 16 | bytes[position + 2] << 8 | bytes[position + 3]);
            }
            return position;
        }

        private static string AudioFrames(string file)
        {
            return Run("ffmpeg", "-v error -i \"" + file + "\" -map 0:a -c copy -f framemd5 -");
        }

        private static string Run(string program, string arguments)
        {
            // Standard output is read to its end before WaitForExit, since waiting first could
            // block if the child filled the pipe. A nonzero exit code fails the test.
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// Gives a web stream of the given address, as the YouTube source stream provider does.
        /// </summary>
        private class WebSource : ISourceStreamProvider
        {
            private readonly string _url;

            public WebSource(string url)
            {
                _url = url;
            }

            public Stream Create(string sourceUri)
            {
                // sourceUri is ignored; every stream reads the address given to the constructor.
                return new WebFileStream(_url, null, 4096);
            }
        }

        /// <summary>
        /// Opens a local file as the source and downloads chunks by copying them from it.
        /// </summary>
        private class LocalFile : ISourceStreamProvider, IChunksDownloader
        {
            public readonly List<Chunk[]> Maps = new List<Chunk[]>();

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// MaxTasks is fixed at 4 and Progress at 1, and PropertyChanged is never raised.
            /// </summary>
            public int MaxTasks
            {
                get { return 4; }
            }

            public double Progress
            {
                get { return 1; }
            }

            public Stream Create(string sourceUri)
            {
                return File.OpenRead(sourceUri);
            }

            /// <summary>
            /// The buffer size assumes the last chunk ends the output. Example: chunks at positions
            /// 100 and 400 with sizes 50 and 30, placed at 0 and 50, give an 80-byte buffer holding
            /// those two ranges. An empty map throws on the index.
            /// </summary>
            public void Download(string uri, Chunk[] chunksMap, Stream destination)
            {
                Maps.Add(chunksMap);
                var source = File.ReadAllBytes(uri);
                var last = chunksMap[chunksMap.Length - 1];
                var buffer = new byte[last.DestinationRelativePosition + last.Size];
                foreach (var chunk in chunksMap)
                {
                    Array.Copy(source, chunk.Position, buffer, chunk.DestinationRelativePosition, chunk.Size);
                }
                destination.Write(buffer, 0, buffer.Length);
            }
        }

        #endregion
    }
}
