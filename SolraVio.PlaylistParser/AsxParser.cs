/*
 * Loads an XML playlist whose root element must be named ASX, in any case, and turns each ENTRY
 * child with a usable REF HREF into a LocalTrack. Malformed XML and a wrong root both surface as a
 * PlaylistParserException with InvalidFormat. The loop over entries stops once ThreadIsWorking is
 * false.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace SolraVio.PlaylistParser
{
	public class AsxParser : BaseParser
	{
		public AsxParser(string filePath)
			: base(filePath)
		{
		}

		#region implemented abstract members of BaseParser

		protected override void Parse()
		{
			XmlReaderSettings sets = new XmlReaderSettings();
			sets.ConformanceLevel = ConformanceLevel.Document;
			sets.IgnoreComments = true;
			sets.IgnoreWhitespace = true;
			try {
				using (StreamReader sr = new StreamReader(FileReader, Encoding.Default, true)) {
					using (XmlReader xr = XmlReader.Create(sr, sets)) {
						XmlDocument xd = new XmlDocument();
						xd.Load(xr);
						XmlElement root = xd.DocumentElement;
						if (!root.Name.Equals("ASX", StringComparison.OrdinalIgnoreCase)) {
							throw new PlaylistParserException(PlaylistParserStatus.InvalidFormat, "");
						}
						foreach (XmlElement node in root) {
							if (!ThreadIsWorking) break;

							if (node.Name.Equals("ENTRY", StringComparison.OrdinalIgnoreCase)) {
								LocalTrack track = null;
								string artist = null;
								string title = null;
								foreach (XmlElement childNode in node) {
									// Only the first TITLE and the first REF that resolves to a
									// path are used; the null checks pass over later ones.
									if ((title == null) && childNode.Name.Equals("TITLE", StringComparison.OrdinalIgnoreCase)) {
										FileTagParser.SplitStringIntoArtistTitle(childNode.InnerText, out artist, out title);
									} else if ((track == null) && childNode.Name.Equals("REF", StringComparison.OrdinalIgnoreCase)) {
										foreach (XmlAttribute attr in childNode.Attributes) {
											if (attr.Name.Equals("HREF", StringComparison.OrdinalIgnoreCase)) {
												string fileName = GetFullUriPath(attr.Value);
												if (fileName != null) {
													track = new LocalTrack(fileName);
												}
											}
										}
									}

									// SplitStringIntoArtistTitle always sets artist, so the scan
									// ends as soon as a title and a track are both found.
									if ((title != null) && (artist != null) && (track != null)) break;
								}

								if (track != null) {
									// Without a TITLE, artist and title come from the file name,
									// e.g. 'Band - Song.mp3' gives 'Band' and 'Song'.
									if (title == null) {
										FileTagParser.SplitStringIntoArtistTitle(Path.GetFileNameWithoutExtension(track.Path), out artist, out title);
									}
									track.Artist = artist;
									track.Title = title;
									Tracks.Add(track);
								}
							}
						}
					}
				}
			} catch (XmlException) {
				throw new PlaylistParserException(PlaylistParserStatus.InvalidFormat, "");
			}
		}

		#endregion
	}
}
