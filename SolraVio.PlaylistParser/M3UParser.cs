using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SolraVio.PlaylistParser
{
    /// <summary>
    /// Provides with a methods for parsing M3U playlist.
    /// </summary>
    /// <remarks>
    /// M3U is FILE-specified (http://en.wikipedia.org/wiki/M3U). It means it's enought just to parse track-pathes
    /// from file (like line by line).
    /// </remarks>
    public class M3UParser : BaseParser
    {
        /// <summary>
        /// Compared case-insensitively against the playlist extension to choose UTF-8 over the
        /// system ANSI code page.
        /// </summary>
        private const string M3U8_EXTENSION = ".m3u8";
        private const string M3U_TAG_EXTINF = "EXTINF";
        private const char M3U_DURATION_SEPARATOR = ',';
        private static readonly char[] M3U_EXTINF_TRIM_CHARS = new[] { ' ', ':' };
        private readonly Regex _badPathChars;
        private readonly Regex _badFileNameChars;
        private readonly Regex _likeAnAudioFile;
        private readonly Regex _fileNameInPath;

        /// <summary>
        /// Initializes a new instance of the <see cref="M3UParser"/> class.
        /// 
        /// </summary>
        /// <param name="filePath">The path of M3U playlist.</param>
        public M3UParser(string filePath)
            : base(filePath)
        {
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            char[] badPathChars = Path.GetInvalidPathChars();
            string badPathPattern = "[" + Regex.Escape(new string(badPathChars)) + "]";
            string badFilePattern = "[" + Regex.Escape(new string(invalidFileNameChars)) + "]";
            _badPathChars = new Regex(badPathPattern);
            _badFileNameChars = new Regex(badFilePattern);
            // Matches a run of non-whitespace ending in one of the listed audio extensions; the
            // lookahead plus the \2 backreference require the same extension to follow the dot, so
            // "song.mp3" matches but a path with spaces only matches its last space-free run.
            _likeAnAudioFile = new Regex(@"([^\s]+(?=\.(mp3|aac|wma|ogg|m4a|mp4|wav|aiff|m4b|mp2|mp1|ape|mpc|m4r|spx|flac))\.\2)", RegexOptions.IgnoreCase);
            // Captures the last backslash segment, so it only finds a file name when the line uses
            // backslashes; a line with forward slashes alone yields no match.
            _fileNameInPath = new Regex (@"\\[^\\]+$");
        }

        /// <summary>
        /// Parse methods. Inherited from BaseParser.
        /// </summary>
        protected override void Parse()
        {
            Encoding encoding;
            // If M3U playlist has an extension M3U8 than encoding is UTF8, otherwise this is native encoding. 
            if (Path.GetExtension(PlaylistPath).Equals(M3U8_EXTENSION, StringComparison.OrdinalIgnoreCase))
            {
                encoding = Encoding.UTF8;
            }
            else
            {
                encoding = Encoding.Default;
            }

            // The final true lets a byte order mark override the chosen encoding, so a BOM-tagged
            // .m3u is still read correctly.
            using (var reader = new StreamReader(FileReader, encoding, true))
            {
                string artist = null;
                string title = null;
                int duration = 0;

                // Checked once per line, so cancelling stops after the current line rather than
                // mid-line.
                while (!reader.EndOfStream && ThreadIsWorking)
                {
                    // Read line, trim, ignore empty strings.
                    string s = reader.ReadLine();
                    s = s.Trim();
                    if (s.Length == 0)
                    {
                        continue;
                    }

                    // If this is a comment, check if this is a EXTINF tag, which provides an information about 
                    // both the track duration and title.
                    if (s[0] == '#')
                    {
                        // Once an EXTINF has supplied a title, later comment lines are skipped so
                        // they cannot overwrite it before the path line arrives.
                        if (title != null)
                        {
                            continue;
                        }
                        // Delte '#' and leading spaces.
                        s = s.Substring(1).TrimStart();
                        // If starts with EXTINF it means that M3U contains metadata for next track.
                        if (s.StartsWith(M3U_TAG_EXTINF, StringComparison.OrdinalIgnoreCase))
                        {
                            // Delete EXTINF tag, separator and leading spaces.
                            s = s.Substring(M3U_TAG_EXTINF.Length).TrimStart(M3U_EXTINF_TRIM_CHARS);
                            // Artist and title and duration separated by |M3U_DURATION_SEPARATOR|.
                            int n = s.IndexOf(M3U_DURATION_SEPARATOR);
                            // Duration keeps only an integer before the comma; on a failed parse
                            // TryParse sets it to zero and no artist or title is taken. A negative
                            // value such as -1 passes through to the TimeSpan unchanged.
                            if (n >= 0 && int.TryParse(s.Remove(n).TrimEnd(), out duration))
                            {
                                FileTagParser.SplitStringIntoArtistTitle(s.Substring(n + 1), out artist, out title);
                            }
                        }

                        continue;
                    }

                    // Check if line is valide path.
                    if (!IsPathValid(s))
                    {
                        artist = null;
                        title = null;
                        duration = 0;
                        continue;
                    }

                    // The path may be replaced or become null here; when null and no full
                    // artist/title pair exists, no track is added.
                    s = GetFullUriPath(s);
                    if (s != null || (title != null && artist != null))
                    {
                        // M3U provides artist, title and duration before the line with track's path,
                        // so we need to check tha validity of that provided info (which has been saved in corresponded vars).
                        if (title == null)
                        {
                            // Without EXTINF data the file name without extension is split
                            // instead, e.g. "Tandra - Tribute To Misha 2009".
                            FileTagParser.SplitStringIntoArtistTitle(Path.GetFileNameWithoutExtension(s), out artist, out title);
                        }

                        // Duration is in whole seconds: 88 becomes 00:01:28.
                        var track = new LocalTrack(s, new TimeSpan(0, 0, duration), artist, "", title, 0, null, FileTagParserStatus.NotParsedYet);
                        Tracks.Add(track);
                    }

                    // Metadata is reset after every path line, accepted or not, so an EXTINF
                    // applies only to the path line right after it, even a rejected one.
                    artist = null;
                    title = null;
                    duration = 0;
                }
            }
        }

        //////
        //M3U_FORMAT:
        //#EXTM3U
        //#EXTINF:88,Tandra - Tribute To Misha 2009
        //Audio/Dravoto/Tandra - Tribute To Misha 2009.mp3
        //#EXTINF:95,Adam Ellis - Reality  (Original Mix)
        //Audio/Dravoto/Adam Ellis - Reality  (Original Mix).mp3
        //////

        /// <summary>
        /// If track-path string is valide, only then it is might be checked for containing reserved characters.
        /// It's allowed to use absolute, related or not valid (but with db-correspondence) path in M3U playlist, so
        /// a line with a file name in a path is checked for bad path chars, otherwise for bad file name chars.
        /// </summary>
        /// <param name="line">The line of a playlist.</param>
        /// <returns>'True', if path strins is valide and agregaded by audio format.</returns>
        private bool IsPathValid(string line)
        {
            // With a backslash-separated segment the whole line is checked against invalid path
            // chars; otherwise it is treated as a bare file name and checked against the stricter
            // invalid file name chars. Either way the line must also look like an audio file.
            return (!string.IsNullOrEmpty(_fileNameInPath.Match(line).ToString().Replace(@"\", ""))
                    ? !_badPathChars.IsMatch(line)
                    : !_badFileNameChars.IsMatch(line))
                && _likeAnAudioFile.IsMatch(line);
        }
    }
}
