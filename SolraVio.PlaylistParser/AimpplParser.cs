/*
 * Reads a line-based playlist, stored as UTF-16 unless a byte order mark says otherwise, whose
 * lines take the form key:value. A #Name line sets PlaylistName. Each #Track line holds
 * pipe-separated fields that become one LocalTrack added to Tracks, with artist and title taken
 * from the file name when they are empty. Reading stops early once ThreadIsWorking turns false.
 */
using System;
using System.IO;
using System.Text;

namespace SolraVio.PlaylistParser
{
	public class AimpplParser : BaseParser
	{
		private const char AIMPPL_INFO_SEPARATOR = ':';
		private const string AIMPPL_HEAD_NAME = "#Name";
		private const string AIMPPL_HEAD_TRACK = "#Track";
		private static readonly char[] AIMPPL_SPLIT_CHARS = new char[] {'|'};
		/// <summary>
		/// Positions of the pipe-separated fields in a track line; only FilePath, Artist, Album,
		/// Title and Duration are read.
		/// </summary>
		private enum TrackInfo
		{
			Autoplay = 0,
			FilePath,
			Artist,
			Album,
			Genre,
			Title,
			Duration,
			Size,
			TrackNumber,
			Year,
			Frequency,
			Bitrate,
			ChannelsCount
		}

		public AimpplParser(string filePath)
			: base(filePath)
		{
		}

		protected override void Parse()
		{
			using (StreamReader sr = new StreamReader(FileReader, Encoding.Unicode, true)) {
				while (!sr.EndOfStream && ThreadIsWorking) {
					string line = sr.ReadLine();
					// Only the first colon splits, so a value such as C:\Music\a.mp3 after
					// '#Track:' keeps its own colon; lines with no colon are skipped.
					int sepIdx = line.IndexOf(AIMPPL_INFO_SEPARATOR);
					if (sepIdx >= 0) {
						string key = line.Remove(sepIdx);
						line = line.Substring(sepIdx + 1);

						if (key.Equals(AIMPPL_HEAD_TRACK, StringComparison.OrdinalIgnoreCase)) {
							string[] track = line.Split(AIMPPL_SPLIT_CHARS);
							// All 13 fields are needed (ChannelsCount is 12), so shorter track
							// lines are dropped.
							if (track.Length >= (int)TrackInfo.ChannelsCount + 1) {
								string file = GetFullUriPath(track[(int)TrackInfo.FilePath]);
								if (file != null) {
									string artist = track[(int)TrackInfo.Artist];
									string album = track[(int)TrackInfo.Album];
									string title = track[(int)TrackInfo.Title];
									int durationMs;

									if ((artist.Length == 0) || (title.Length == 0)) {
										string fromFileName_Artist, fromFileName_Title;
										FileTagParser.SplitStringIntoArtistTitle(Path.GetFileNameWithoutExtension(file), out fromFileName_Artist, out fromFileName_Title);
										if (artist.Length == 0) {
											artist = fromFileName_Artist;
										}
										if (title.Length == 0) {
											title = fromFileName_Title;
										}
									}

									// Duration is in milliseconds; a non-numeric field gives a
									// zero length.
									bool parsed = int.TryParse(track[(int)TrackInfo.Duration], out durationMs);
									if (!parsed) {
										durationMs = 0;
									}

									Tracks.Add(new LocalTrack(file, new TimeSpan(0, 0, 0, 0, durationMs), artist, album, title, 0, null, FileTagParserStatus.NotParsedYet));
								}
							}
						} else if (key.Equals(AIMPPL_HEAD_NAME, StringComparison.OrdinalIgnoreCase)) {
							PlaylistName = line;
						}
					}
				}
			}
		}
	}
}
