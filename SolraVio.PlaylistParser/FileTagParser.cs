/*
 * Fills a LocalTrack's tags, duration and bitrate by opening it as a BASS stream and reading tags
 * through the native tags.dll, and splits 'Artist - Title' strings for the playlist parsers. Parse
 * reports each failure as a FileTagParserStatus on the track instead of throwing, and a missing
 * artist or title falls back to the file name. TAGS_Read calls are serialized through one shared
 * lock.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using SolraVio.BassPlayer;
using Un4seen.Bass;

namespace SolraVio.PlaylistParser
{
	public static class FileTagParser
	{
		[DllImport("tags.dll", EntryPoint = "TAGS_Read", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern System.IntPtr TAGS_Read(uint handle, string fmt);

		private static object _lockTagsRead = new object();

		/// <summary>
		/// Underscores become spaces and the text is trimmed, then it splits at the first ' - ';
		/// e.g. ' My_Band - Some Song ' gives artist 'My Band' and title 'Some Song'. Without the
		/// separator, artist is empty and title is the whole cleaned string.
		/// </summary>
		public static void SplitStringIntoArtistTitle(string src, out string artist, out string title)
		{
			title = src.Replace('_', ' ');
			title = title.Trim();
			int sep = title.IndexOf(" - ");
			if (sep < 0) {
				artist = "";
				return;
			}
			artist = title.Remove(sep);
			title = title.Substring(sep + " - ".Length);
			artist = artist.TrimEnd(new char[0]);
			title = title.TrimStart(new char[0]);
		}

        public static void Parse(LocalTrack track)
        {
            try
            {
                string artist = null;
                string album = null;
                string title = null;
                int durationMs = 0;
                int bitrateKbps = 0;

                if (!File.Exists(track.Path))
                    throw new FileNotFoundException();

                int handle = BassPlayerWrapper.CreateBassStreamHandle(track.Path,
                    BassPlayerWrapper.DetectUriType(track.Path), 0, null);

                if (handle == 0)
                    throw new Exception("Unable to open file");

                // The stream handle is freed in the finally block, so it is released even when a
                // tag read throws.
                try
                {
                    artist = TagsRead(handle, "%UTF8(%ARTI)");
                    if (string.IsNullOrEmpty(artist))
                    {
                        // Falls back to the %AART field when %ARTI gives nothing.
                        artist = TagsRead(handle, "%UTF8(%AART)");
                    }
                    album = TagsRead(handle, "%UTF8(%ALBM)");
                    title = TagsRead(handle, "%UTF8(%TITL)");

                    double durationSec = Bass.BASS_ChannelBytes2Seconds(handle, Bass.BASS_ChannelGetLength(handle));
                    durationMs = (int)(durationSec * 1000.0);

                    long fileSizeByte = Bass.BASS_StreamGetFilePosition(handle, BASSStreamFilePosition.BASS_FILEPOS_END);
			
                    // Bytes divided by 125 times seconds is kilobits per second, rounded:
                    // 4,000,000 bytes over 200 s gives 160 kbps. A zero duration yields 0 instead
                    // of dividing by it.
                    bitrateKbps = durationSec <= double.Epsilon ? 0 : (int)((double)fileSizeByte / (125 * durationSec) + 0.5);
                }
                finally
                {
                    Bass.BASS_StreamFree(handle);
                }

                if (string.IsNullOrEmpty(artist) || string.IsNullOrEmpty(title))
                {
                    string fromFilename_Artist, fromFilename_Title;

                    FileTagParser.SplitStringIntoArtistTitle(Path.GetFileNameWithoutExtension(track.Path), out fromFilename_Artist, out fromFilename_Title);

                    if (string.IsNullOrEmpty(artist))
                    {
                        artist = fromFilename_Artist;
                    }

                    if (string.IsNullOrEmpty(title))
                    {
                        title = fromFilename_Title;
                    }
                }


                track.SetAll(new TimeSpan(0, 0, 0, 0, durationMs), artist, album, title, bitrateKbps, null, FileTagParserStatus.Succeeded, false);

            }

            catch (NotSupportedException)
            {
                track.TagParserStatus = FileTagParserStatus.NotSupported;
            }
            catch (FormatException)
            {
                track.TagParserStatus = FileTagParserStatus.InvalidFormat;
            }
            catch (FileNotFoundException)
            {
                track.TagParserStatus = FileTagParserStatus.FileDoesntExist;
            }
            catch (IOException)
            {
                track.TagParserStatus = FileTagParserStatus.FileUnableToRead;
            }
            catch (Exception)
            {
                // A zero stream handle throws a plain Exception, so it lands here as Unexpected.
                track.TagParserStatus = FileTagParserStatus.Unexpected;
            }
        }

        private static string TagsRead(int handle, string fmt)
        {
            IntPtr tagPtr;
            // Calls into tags.dll are serialized, and its result buffer is copied before the lock
            // is released, so another thread's TAGS_Read cannot overwrite it while it is read.
            lock (_lockTagsRead)
            {
                tagPtr = TAGS_Read((uint)handle, fmt);

                int length = 0;
                // The native result is a NUL-terminated byte string, so bytes are counted up to
                // the terminator before being decoded as UTF-8; an empty result returns
                // string.Empty.
                while (Marshal.ReadByte(tagPtr, length) != 0)
                {
                    length++;
                }

                if (length == 0)
                    return string.Empty;

                byte[] bytes = new byte[length];
                Marshal.Copy(tagPtr, bytes, 0, length);
                return Encoding.UTF8.GetString(bytes);
            }
        }
	}
}
