/*
 * Picks the parser for a file by sniffing up to ten non-empty lines. A line wrapped in angle
 * brackets selects KalliopeParser, while a recognized key=value keyword or no decision at all
 * selects KMPlayerParser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;

namespace SolraVio.PlaylistParser
{
	public static class KplParser
	{
		private const int PROBE_LINES_COUNT = 10;

		private static readonly HashSet<string> _keywords = new HashSet<string>(new string[] {
			"[playlist]", "File", "Title", "Length", "Played", "NumberOfEntries", "Version", "CurrentIndex"
		}, StringComparer.OrdinalIgnoreCase);

		private static readonly char[] TRIM_DIGITS_CHARS = new char[] {
			'0', '1', '2', '3', '4', '5', '6', '7', '8', '9',
		};

		public static BaseParser Create(string filePath)
		{
			bool isKalliope = false;
			try {
				using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
					using (StreamReader sr = new StreamReader(fs, Encoding.Default, true)) {
						int linesCounter = 0;
						string line;
						// Blank lines are skipped without counting toward the ten-line limit.
						while (linesCounter < PROBE_LINES_COUNT && !sr.EndOfStream) {
							line = sr.ReadLine().Trim();
							if (line.Length == 0) continue;
							if ((line.Length > 0) && (line[0] == '<') && (line[line.Length - 1] == '>')) {
								isKalliope = true;
								break;
							}

							// truncation
							int eqIdx = line.IndexOf('=');
							if (eqIdx >= 0) {
								line = line.Remove(eqIdx);
							}
							line = line.TrimEnd();
							// Cuts the value and trailing digits so 'File12=x.mp3' is checked as
							// 'File'.
							line = line.TrimEnd(TRIM_DIGITS_CHARS);

							// check for KMPlayer keywords
							if (_keywords.Contains(line)) {
								isKalliope = false;
								break;
							}

							linesCounter++;
						}
					}
				}
			} catch (Exception) {
			}

			if (isKalliope) {
				return new KalliopeParser(filePath);
			}

			return new KMPlayerParser(filePath);
		}
	}
}
