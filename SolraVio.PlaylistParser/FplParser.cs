/*
 * Checks that the file starts with a fixed 16-byte header, then reads the rest as UTF-8 text.
 * Every 'file:' URI, up to the NUL that ends it, becomes a track. Artist and title come from the
 * file name, while duration and album are left empty for later tag parsing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace SolraVio.PlaylistParser
{
	/// <summary>
	/// Represents Foobar2000 playlist
	/// </summary>
	public class FplParser : BaseParser
	{
		private static readonly byte[] FPL_HEADER = new byte[] {
			0xe1, 0xa0, 0x9c, 0x91, 0xf8, 0x3c, 0x77, 0x42,
			0x85, 0x2c, 0x3b, 0xcc, 0x14, 0x01, 0xd3, 0xf2,
		};
		private const string FPL_URI_PREFIX = "file:";

		public FplParser(string filePath)
			: base(filePath)
		{
		}

		#region implemented abstract members of BaseParser

		protected override void Parse()
		{
			// The header read leaves FileReader positioned after those 16 bytes, so the
			// StreamReader below starts at the text.
			byte[] header = new byte[FPL_HEADER.Length];
			if ((FileReader.Read(header, 0, FPL_HEADER.Length) != FPL_HEADER.Length) || !header.SequenceEqual(FPL_HEADER)) {
				throw new PlaylistParserException(PlaylistParserStatus.InvalidFormat, "");
			}

			using (StreamReader sr = new StreamReader(FileReader, Encoding.UTF8, true)) {
				string str = sr.ReadToEnd();
				int pos = 0;
				while (((pos = str.IndexOf(FPL_URI_PREFIX, pos)) != -1) && ThreadIsWorking) {
					int endPos = str.IndexOf('\0', pos + FPL_URI_PREFIX.Length);
					// A URI with no terminating NUL ends the scan.
					if (endPos == -1) return;
					string fullUri = GetFullUriPath(str.Substring(pos, endPos - pos));
					string artist, title;
					FileTagParser.SplitStringIntoArtistTitle(Path.GetFileNameWithoutExtension(fullUri), out artist, out title);
					Tracks.Add(new LocalTrack(fullUri, TimeSpan.Zero, artist, "", title, 0, null, FileTagParserStatus.NotParsedYet));
					pos = endPos + 1;
				}
			}
		}

		#endregion
	}
}
