/*
 * Holds the two parsers that KplParser chooses between. KalliopeParser reads XML through
 * XmlFixerStreamReader, which lowercases tag and attribute names, and builds a track from each
 * root child that has a filename attribute. KMPlayerParser reads numbered key=value lines such as
 * File1 and Title1 and groups them by number into KMPlayerRecord objects. Once the whole file is
 * read, it turns each record into a LocalTrack. Both stop when ThreadIsWorking turns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace SolraVio.PlaylistParser
{
	/// <summary>
	/// Represents Kalliope playlist
	/// </summary>
	public class KalliopeParser : BaseParser
	{
		/// <summary>
		/// The names are lowercase because the fixer reader lowercases element and attribute names,
		/// and the XmlNode lookups below are case-sensitive.
		/// </summary>
		private const string KPL_KALLIOPE_ROOT = "xml";
		private const string KPL_KALLIOPE_ATTR_FILENAME = "filename";
		private const string KPL_KALLIOPE_NODE_TAG = "tag";
		private const string KPL_KALLIOPE_ATTR_ARTIST = "artist";
		private const string KPL_KALLIOPE_ATTR_ALBUM = "album";
		private const string KPL_KALLIOPE_ATTR_TITLE = "title";

		public KalliopeParser(string filePath)
			: base(filePath)
		{
		}

		#region implemented abstract members of BaseParser

		protected override void Parse()
		{
			using (XmlFixerStreamReader sr = new XmlFixerStreamReader(FileReader, Encoding.Default, true)) {
				using (XmlTextReader xr = new XmlTextReader(sr)) {
					// With no resolver, external entities and DTDs referenced by the file are not
					// fetched.
					xr.XmlResolver = null;
					XmlDocument xd = new XmlDocument();
					xd.Load(xr);
					foreach (XmlElement node in xd.DocumentElement) {
						if (!ThreadIsWorking) return;
						XmlAttribute attr = node.Attributes[KPL_KALLIOPE_ATTR_FILENAME];
						if (attr != null) {
							string fileName = GetFullUriPath(attr.Value);
							string artist = "";
							string album = "";
							string title = "";

							XmlElement nodeTag = node[KPL_KALLIOPE_NODE_TAG];
							// Tags and the file-name fallback apply only when a tag child exists;
							// otherwise artist, album and title stay empty.
							if (nodeTag != null) {
								attr = nodeTag.Attributes[KPL_KALLIOPE_ATTR_ARTIST];
								if (attr != null) {
									artist = attr.Value;
								}
								attr = nodeTag.Attributes[KPL_KALLIOPE_ATTR_ALBUM];
								if (attr != null) {
									album = attr.Value;
								}
								attr = nodeTag.Attributes[KPL_KALLIOPE_ATTR_TITLE];
								if (attr != null) {
									title = attr.Value;
								}

								if ((artist.Length == 0) || (title.Length == 0)) {
									string fromFileName_Artist, fromFileName_Title;
									FileTagParser.SplitStringIntoArtistTitle(Path.GetFileNameWithoutExtension(fileName), out fromFileName_Artist, out fromFileName_Title);
									if (artist.Length == 0) {
										artist = fromFileName_Artist;
									}
									if (title.Length == 0) {
										title = fromFileName_Title;
									}
								}
							}

							Tracks.Add(new LocalTrack(fileName, TimeSpan.Zero, artist, album, title, 0, null, FileTagParserStatus.NotParsedYet));
						}
					}
				}
			}
		}

		#endregion
	}

	/// <summary>
	/// Represents KMPlayer playlist
	/// </summary>
	public class KMPlayerParser : BaseParser
	{
		/// <summary>
		/// The position of each key is the index SetProp uses into KMPlayerRecord's reflected
		/// properties, so this order is paired with File, Title, Length, Played as GetProperties
		/// returns them.
		/// </summary>
		private static readonly string[] KPL_KMPLAYER_KEYS = new string[]{
			"File", "Title", "Length", "Played"
		};

		private const string KPL_KMPLAYER_HEADER = "[playlist]";

		// [playlist]
		// File1=D:\Audio\MusicForVideo\Backgrounds - VocalIILostInTimeInstrumental.mp3
		// Title1=Backgrounds - Vocal II
		// Length1=40
		// Played1=0
		// File2=D:\Audio\MusicForVideo\Parov Stelar - Catgroove.mp3
		// Title2=Parov Stelar - Catgroove (Parov's Black Light Mix)
		// Length2=532
		// Played2=0
		// File3=D:\Audio\MusicForVideo\Feindrehstar - Giv.mp3
		// Title3=Feindrehstar - Giv
		// Length3=505
		// Played3=0
		// NumberOfEntries=3
		// Version=2

		class KMPlayerRecord
		{
			public KMPlayerRecord() { }
			public KMPlayerRecord(int propIdx, string value)
			{
				SetProp(propIdx, value);
			}

			/// <summary>
			/// Fields start empty, so a number that appears in only some keys still yields empty
			/// strings for the rest.
			/// </summary>
			private string _file = "";
			public string File
			{
				get { return _file; }
				set { _file = value; }
			}

			private string _title = "";
			public string Title
			{
				get { return _title; }
				set { _title = value; }
			}

			private string _length = "";
			public string Length
			{
				get { return _length; }
				set { _length = value; }
			}

			private string _played = "";
			public string Played
			{
				get { return _played; }
				set { _played = value; }
			}


			private System.Reflection.PropertyInfo[] _props = typeof(KMPlayerRecord).GetProperties();
			public void SetProp(int propIdx, string value)
			{
				_props[propIdx].SetValue(this, value, null);
			}
		}

		public KMPlayerParser(string filePath)
			: base(filePath)
		{
		}

		protected override void Parse()
		{
			Dictionary<int, KMPlayerRecord> dict = new Dictionary<int, KMPlayerRecord>();
			using (StreamReader sr = new StreamReader(FileReader, Encoding.Unicode, true)) {
				while (!sr.EndOfStream && ThreadIsWorking) {
					string line = sr.ReadLine();
					int eqIdx = line.IndexOf('=');
					if (eqIdx >= 0) {
						string key = line.Remove(eqIdx).Trim();
						string value = line.Substring(eqIdx + 1).Trim();

						for (int i = 0; i < KPL_KMPLAYER_KEYS.Length; i++) {
							// A key matches by prefix and the remainder must be an integer:
							// 'Title3' sets Title on record 3. 'NumberOfEntries' and 'Version'
							// match nothing, and a bare 'File' fails the number parse and is
							// ignored.
							if (key.StartsWith(KPL_KMPLAYER_KEYS[i], StringComparison.OrdinalIgnoreCase)) {
								int index = 0;
								bool parseSuccess = int.TryParse(key.Substring(KPL_KMPLAYER_KEYS[i].Length), out index);
								if (!parseSuccess) break;
								KMPlayerRecord record;
								if (dict.TryGetValue(index, out record)) {
									record.SetProp(i, value);
								} else {
									dict.Add(index, new KMPlayerRecord(i, value));
								}
								break;
							}
						}
					}
				}
			}

			foreach (KeyValuePair<int, KMPlayerRecord> x in dict) {
				if (!ThreadIsWorking) return;
				string file = GetFullUriPath(x.Value.File);
				string artist = "";
				string album = "";
				string title = "";
				TimeSpan duration = TimeSpan.Zero;
				if (file != null) {
					int played = 0;
					int.TryParse(x.Value.Played, out played);
					// A missing or zero Played value means the stored title is ignored, names come
					// from the file name and the duration stays zero.
					if (played == 0) {
						FileTagParser.SplitStringIntoArtistTitle(Path.GetFileNameWithoutExtension(file), out artist, out title);
					} else {
						// trying to parse 'album'
						title = x.Value.Title;
						// Scans back from the last ')' to its matching '(' and takes the bracketed
						// text as album: 'A - B (C (D))' gives album 'C (D)' and leaves 'A - B ',
						// which splits to artist 'A' and title 'B'. Unbalanced brackets leave
						// bracketIdx at -1 and no album.
						if (title.Length > 0 && title.Last() == ')') {
							int bracketIdx = 0;
							int leftBraceCounter = 1;
							for (bracketIdx = title.Length - 2; bracketIdx >= 0; bracketIdx--) {
								if (title[bracketIdx] == ')') {
									leftBraceCounter++;
								} else if (title[bracketIdx] == '(') {
									leftBraceCounter--;
								}
								if (leftBraceCounter == 0) break;
							}

							if (bracketIdx >= 0) {
								album = title.Substring(bracketIdx + 1, title.Length - bracketIdx - 2);
								title = title.Remove(bracketIdx);
							}
						}

						FileTagParser.SplitStringIntoArtistTitle(title, out artist, out title);

						int durationMs = 0;
						// Length is read as milliseconds; an unparsable value gives zero.
						int.TryParse(x.Value.Length, out durationMs);
						duration = new TimeSpan(0, 0, 0, 0, durationMs);
					}

					Tracks.Add(new LocalTrack(file, duration, artist, album, title, 0, null, FileTagParserStatus.NotParsedYet));
				}
			}
		}
	}
}
