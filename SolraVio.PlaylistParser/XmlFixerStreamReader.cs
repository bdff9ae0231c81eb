/*
 * A StreamReader that rewrites element and attribute names in the text it hands out, so loosely
 * written XML playlists can be loaded by an XML parser. Every read path runs each character
 * through FixLetter. FixLetter is a state machine that tracks whether it is inside a tag and
 * whether it is in a name, a quoted value or a skipped remainder. Peek and the Read methods share
 * a one-character slot so a peeked character is not processed twice. The state persists across
 * calls until ResetFixer or Dispose clears it.
 */
using System;
using System.IO;
using System.Security;
using System.Text;

namespace SolraVio.PlaylistParser
{
	/// <summary>
	/// Fixes XML errors automatically.
	/// </summary>
	internal class XmlFixerStreamReader : StreamReader
	{
		/// <summary>
		/// Flags combined in fixMode: a digit that begins a name is shifted to a letter, and
		/// uppercase letters in names are lowercased.
		/// </summary>
		[Flags]
		public enum FixMode : int
		{
			None = 0,
			ReplaceFirstDigitsByLetters = 1,
			ToLowerCase = 2
		}

		private enum State
		{
			Idle,
			FixNameFirst,
			FixName,
			SkipString,
			SkipTag
		}

		private State _state;
		/// <summary>
		/// Depth of '&lt;' without a matching '&gt;': 0 outside tags and 1 inside one, while -1
		/// turns fixing off for good.
		/// </summary>
		private int _openTagCounter;

		private bool _thereIsPeeked;
		private char _peekedChar;

		#region Public Methods

		[SecuritySafeCritical]
		public XmlFixerStreamReader(string path)
			: base(path)
		{
		}
		public XmlFixerStreamReader(Stream stream) : base(stream) { }
		public XmlFixerStreamReader(Stream stream, bool detectEncodingFromByteOrderMarks)
			: base(stream, detectEncodingFromByteOrderMarks) { }
		public XmlFixerStreamReader(Stream stream, Encoding encoding)
			: base(stream, encoding) { }
		[SecuritySafeCritical]
		public XmlFixerStreamReader(string path, bool detectEncodingFromByteOrderMarks)
			: base(path, detectEncodingFromByteOrderMarks) { }
		[SecuritySafeCritical]
		public XmlFixerStreamReader(string path, Encoding encoding)
			: base(path, encoding) { }
		public XmlFixerStreamReader(Stream stream, Encoding encoding, bool detectEncodingFromByteOrderMarks)
			: base(stream, encoding, detectEncodingFromByteOrderMarks) { }
		[SecuritySafeCritical]
		public XmlFixerStreamReader(string path, Encoding encoding, bool detectEncodingFromByteOrderMarks)
			: base(path, encoding, detectEncodingFromByteOrderMarks) { }
		public XmlFixerStreamReader(Stream stream, Encoding encoding, bool detectEncodingFromByteOrderMarks, int bufferSize) :
			base(stream, encoding, detectEncodingFromByteOrderMarks, bufferSize)
		{
			
		}
		[SecuritySafeCritical]
		public XmlFixerStreamReader(string path, Encoding encoding, bool detectEncodingFromByteOrderMarks,
			int bufferSize)
			: base(path, encoding, detectEncodingFromByteOrderMarks, bufferSize)
		{
		}

		public FixMode fixMode = FixMode.ReplaceFirstDigitsByLetters | FixMode.ToLowerCase;

		protected override void Dispose(bool disposing)
		{
			ResetFixer();
			base.Dispose(disposing);
		}

		[SecuritySafeCritical]
		public override int Peek()
		{
			int ret = base.Peek();
			if (ret >= 0) {
				// Fixes without consuming and stores the result, so the next Read returns it
				// unchanged instead of advancing the state again.
				FixLetter(ref ret, false);
			}

			return ret;
		}

		[SecuritySafeCritical]
		public override int Read()
		{
			int ret = base.Read();
			if (ret >= 0) {
				FixLetter(ref ret, true);
			}

			return ret;
		}

		[SecuritySafeCritical]
		public override int Read(char[] buffer, int index, int count)
		{
			int readCount = base.Read(buffer, index, count);
			for (int i = 0; i < readCount; i++) {
				FixLetter(ref buffer[index + i], true);
			}
			return readCount;
		}

		[SecuritySafeCritical]
		public override string ReadLine()
		{
			string line = base.ReadLine();
			if (line == null) {
				return null;
			}
			char[] str = line.ToCharArray();
			for (int i = 0; i < str.Length; i++) {
				FixLetter(ref str[i], true);
			}
			return new string(str);
		}

		[SecuritySafeCritical]
		public override string ReadToEnd()
		{
			char[] str = base.ReadToEnd().ToCharArray();
			for (int i = 0; i < str.Length; i++) {
				FixLetter(ref str[i], true);
			}
			return new string(str);
		}

		public void ResetFixer()
		{
			_state = State.Idle;
			_openTagCounter = 0;
			_thereIsPeeked = false;
			_peekedChar = '\0';
		}

		#endregion
		#region Private Methods

		private void FixLetter(ref char ch, bool consume)
		{
			if (_openTagCounter < 0) {
				return;
			}

			if (_thereIsPeeked) {
				ch = _peekedChar;
				if (consume) {
					_thereIsPeeked = false;
				}
				return;
			}

			// A second '<' before '>' or a '>' outside any tag sets the counter to -1, after which
			// every later character passes through untouched until ResetFixer.
			if (ch == '<') {
				_openTagCounter++;
				if (_openTagCounter > 1) {
					_openTagCounter = -1;
					return;
				}
			} else if (ch == '>') {
				_openTagCounter--;
				if (_openTagCounter < 0) {
					_openTagCounter = -1;
					return;
				}
				_state = State.Idle;
			} else if (_openTagCounter == 1) {
				switch (_state) {
					case State.Idle:
					case State.FixNameFirst: {
						if (_state == State.Idle) {
							// Whitespace, '/' and '=' between names are passed over, and a '"'
							// starts a quoted value whose contents are left alone.
							if (char.IsWhiteSpace(ch) || ch == '/' || ch == '=') break;
							if (ch == '"') {
								_state = State.SkipString;
								break;
							}
						}

						_state = State.FixName;
						// The shift maps '0'..'9' onto 'a'..'j', e.g. '<1Track Name="X">' becomes
						// '<btrack name="X">'. A first character that is not a letter, '_' or ':',
						// such as '?' in '<?xml' or '!' in a comment, puts the rest of the tag in
						// SkipTag.
						if (((fixMode & FixMode.ReplaceFirstDigitsByLetters) == FixMode.ReplaceFirstDigitsByLetters) && char.IsDigit(ch)) {
							// Just shift char
							ch += (char)('a' - '0');
						} else if (((fixMode & FixMode.ToLowerCase) == FixMode.ToLowerCase) && char.IsUpper(ch)) {
							ch = char.ToLower(ch);
						} else if (!IsValidFirstTagNameLetter(ch)) {
							_state = State.SkipTag;
						}
						break;
					}

					case State.FixName: {
						if (((fixMode & FixMode.ToLowerCase) == FixMode.ToLowerCase) && char.IsUpper(ch)) {
							ch = char.ToLower(ch);
							break;
						}
						// Whitespace or '=' ends the name and returns to Idle so another attribute
						// name can follow; '/' or any character not valid in a name skips the rest
						// of the tag.
						if (char.IsWhiteSpace(ch) || ch == '=') {
							_state = State.Idle;
							break;
						}
						if (ch == '/') {
							_state = State.SkipTag;
							break;
						}
						if (!IsValidTagNameLetter(ch)) {
							_state = State.SkipTag;
						}
						break;
					}

					case State.SkipString: {
						if (ch == '"') {
							_state = State.Idle;
						}
						break;
					}

					case State.SkipTag: {
						break;
					}
				}
			}

			if (consume) {
				_thereIsPeeked = false;
			} else {
				_thereIsPeeked = true;
				_peekedChar = ch;
			}
		}

		private void FixLetter(ref int ch, bool consume)
		{
			char chTmp = (char)ch;
			FixLetter(ref chTmp, consume);
			ch = chTmp;
		}

		private bool IsValidFirstTagNameLetter(char ch)
		{
			return char.IsLetter(ch) || ch == '_' || ch == ':';
		}

		private bool IsValidTagNameLetter(char ch)
		{
			return IsValidFirstTagNameLetter(ch)
				|| char.IsDigit(ch) || ch == '-' || ch == '.';
		}

		#endregion
	}
}
