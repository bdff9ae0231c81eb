/*
 * StreamReader that rewrites characters as they are read so loosely formed XML can be parsed.
 * Control characters other than newline become spaces. Inside a tag, names are lowercased and a
 * leading ASCII digit is mapped to a letter, while quoted values are passed through. A small state
 * machine keeps the tag depth and position within a name across calls. A nested '<' or an
 * unmatched '>' sets the depth to -1, which stops all fixing until ResetFixer is called. Peek
 * caches the fixed character so the next read returns it without moving the state machine twice.
 */
using System;
using System.IO;
using System.Security;
using System.Text;

namespace SolraVio.Downloader.Logic.Search
{
	/// <summary>
	/// Example: foo bar="baz">Bla-bla-bla...</foo>
	///			 ^-- first tag name letter shall be lowercase Latin letter (see W3C XMLSchema intro)
	/// All other tag name letters shall be Latin letters, digits, hyphens or periods (see W3C XMLSchema
	///			 ^-- intro)
	/// Any attribute value shall be in quotes.
	/// So this class simply improves XML and serves it word by word.
	/// NOTE: In case of some awkward error, please, refer to XmlReader#ReadInnerXml() mentioned in
	///			 ^-- SO question (see http://stackoverflow.com/questions/27052826/xmlreader-readouterxml-strayes-the-stream)
	///		  A-a-a-and, there is a copy-and-paste from microsoft.com (see http://msdn.microsoft.com/en-us/library/ms743733.aspx):
	///				"... Note that use of the ReadSubtree and ReadOuterXml methods may cause document entities to expand 
	///				into multiple nodes. ..."
	/// </summary>
	class XmlFixerStreamReader : StreamReader
	{
		/// <summary>
		/// Position within the current tag. Idle is between tokens, FixNameFirst and FixName are at
		/// the first and later characters of a name, SkipString is inside a quoted value, and
		/// SkipTag covers the rest of a tag whose name cannot be fixed.
		/// </summary>
		private enum State
		{
			Idle,
			FixNameFirst,
			FixName,
			SkipString,
			SkipTag
		}

		[Flags]
		public enum FixMode
		{
			None = 0x00,
			ReplaceFirstDigitsByLetters = 0x01,
			ToLowerCase = 0x02
		}

		private State _state;
		/// <summary>
		/// Tag depth: 0 outside tags, 1 inside one, and -1 once the markup is malformed, which
		/// disables fixing.
		/// </summary>
		private int _openTagCounter;
		/// <summary>
		/// True when Peek has run the fixer on the next character and stored the result in
		/// _peekedChar.
		/// </summary>
		private bool _thereIsPeeked;
		private char _peekedChar;

		/// <summary>
		/// Flags can be combined. By default both digit mapping and lowercasing are applied to
		/// names.
		/// </summary>
		public FixMode fixMode = FixMode.ReplaceFirstDigitsByLetters | FixMode.ToLowerCase;

		#region Constructors

		public XmlFixerStreamReader(Stream stream)
			: base(stream)
		{
		}

		[SecuritySafeCritical]
		public XmlFixerStreamReader(String path)
			: base(path)
		{
		}

		public XmlFixerStreamReader(Stream stream, Boolean detectEncodingFromByteOrderMarks)
			: base(stream, detectEncodingFromByteOrderMarks)
		{
		}

		public XmlFixerStreamReader(Stream stream, Encoding encoding)
			: base(stream, encoding)
		{
		}

		[SecuritySafeCritical]
		public XmlFixerStreamReader(String path, Boolean detectEncodingFromByteOrderMarks)
			: base(path, detectEncodingFromByteOrderMarks)
		{
		}

		[SecuritySafeCritical]
		public XmlFixerStreamReader(String path, Encoding encoding)
			: base(path, encoding)
		{
		}

		public XmlFixerStreamReader(Stream stream, Encoding encoding, Boolean detectEncodingFromByteOrderMarks)
			: base(stream, encoding, detectEncodingFromByteOrderMarks)
		{
		}

		[SecuritySafeCritical]
		public XmlFixerStreamReader(String path, Encoding encoding, Boolean detectEncodingFromByteOrderMarks)
			: base(path, encoding, detectEncodingFromByteOrderMarks)
		{
		}

		public XmlFixerStreamReader(Stream stream, Encoding encoding, Boolean detectEncodingFromByteOrderMarks,
			Int32 bufferSize)
			: base(stream, encoding, detectEncodingFromByteOrderMarks, bufferSize)
		{
		}

		[SecuritySafeCritical]
		public XmlFixerStreamReader(String path, Encoding encoding, Boolean detectEncodingFromByteOrderMarks,
			Int32 bufferSize)
			: base(path, encoding, detectEncodingFromByteOrderMarks, bufferSize)
		{
		}

		#endregion Constructors

		protected override void Dispose(bool disposing)
		{
			// Clears the fixer state before the base reader is disposed.
			ResetFixer();

			base.Dispose(disposing);
		}

		#region Strem stream methods

		[SecuritySafeCritical]
		public override Int32 Peek()
		{
			int ch = base.Peek();
			if (ch >= 0)
			{
				// Fixed with consume set to false, so the result is cached and the next Read
				// returns this same character.
				FixLetter(ref ch, false);
			}
			return ch;
		}

		[SecuritySafeCritical]
		public override Int32 Read()
		{
			int ch = base.Read();
			if (ch >= 0)
			{
				FixLetter(ref ch, true);
			}
			return ch;
		}

		[SecuritySafeCritical]
		public override Int32 Read(Char[] buffer, Int32 index, Int32 count)
		{
			int readCount = base.Read(buffer, index, count);
			for (int i = 0; i < readCount; i++)
			{
				// Only the readCount characters actually read are fixed in place. At end of stream
				// readCount is 0 and nothing changes.
				FixLetter(ref buffer[index + i], true);
			}

			return readCount;
		}

		[SecuritySafeCritical]
		public override String ReadLine()
		{
			// The base reader strips line terminators, so the fixer never sees the newline between
			// lines.
			String line = base.ReadLine();
			if (line == null)
			{
				return null;
			}
			char[] str = line.ToCharArray();
			for (int i = 0; i < str.Length; i++)
			{
				FixLetter(ref str[i], true);
			}

			return new String(str);
		}

		[SecuritySafeCritical]
		public override String ReadToEnd()
		{
			char[] str = base.ReadToEnd().ToCharArray();
			for (int i = 0; i < str.Length; i++)
			{
				FixLetter(ref str[i], true);
			}

			return new String(str);
		}

		#endregion Strem stream methods

		/// <summary>
		/// Returns the fixer to its starting state, which also re-enables fixing after the depth
		/// has dropped to -1.
		/// </summary>
		public void ResetFixer()
		{
			_state = State.Idle;
			_openTagCounter = 0;
			_thereIsPeeked = false;
			_peekedChar = '\0';
		}

		#region Private methods

		/// <summary>
		/// Fixes one character in place and advances the state machine. When consume is false, the
		/// result is saved for the next read.
		/// </summary>
		private void FixLetter(ref Char ch, Boolean consume)
		{
			if (_openTagCounter < 0)
			{
				return;
			}

			// The base reader returns the same character that was peeked, so the cached fixed form
			// is returned and the state is not advanced a second time.
			if (_thereIsPeeked)
			{
				ch = _peekedChar;

				if (consume)
					_thereIsPeeked = false;

				return;
			}

			// For example, a tab (0x09) or '\r' becomes a space.
			if (ch < 0x20 && ch != '\n')
			{
				ch = ' ';
			}

			if (ch == '<')
			{
				// For example, in "<a<" the first '<' moves the depth from 0 to 1 and the second
				// finds it above 0, so the depth becomes -1.
				if (_openTagCounter++ > 0)
				{
					_openTagCounter = -1;
				}
			}
			else if (ch == '>')
			{
				// A '>' at depth 1 closes the tag and returns the state to Idle. A '>' at depth 0
				// has no opening tag and sets the depth to -1.
				if (--_openTagCounter < 0)
				{
					_openTagCounter = -1;
				}
				else
				{
					_state = State.Idle;
				}
			}
			else if (_openTagCounter == 1)
			{
				switch (_state)
				{
					case State.SkipTag:
						break;
					case State.Idle:
						// Whitespace, '/' and '=' separate tokens, and a quote starts a value to
						// skip. Any other character begins a name.
						if (Char.IsWhiteSpace(ch) || ch == '/' || ch == '=')
						{
							break;
						}

						if (ch == '"')
						{
							_state = State.SkipString;
							break;
						}

						_state = State.FixNameFirst;
						goto case State.FixNameFirst;
					case State.FixNameFirst:
						_state = State.FixName;
						if ((fixMode & FixMode.ReplaceFirstDigitsByLetters) == FixMode.ReplaceFirstDigitsByLetters
							&& Char.IsDigit(ch))
						{
							// For example, '0' (48) becomes 'a' (97) and '9' becomes 'j'. A digit
							// mapped this way is not checked further.
							ch = (Char) (ch + 49); // in ASCII '1' is come up after '0'
						}
						else if ((fixMode & FixMode.ToLowerCase) == FixMode.ToLowerCase && Char.IsUpper(ch))
						{
							ch = Char.ToLower(ch);
						}
						else if (!IsValidFirstTagNameLetter(ch))
						{
							// The character cannot start a name and cannot be fixed, so the rest
							// of the tag up to '>' is left unchanged.
							_state = State.SkipTag;
						}
						break;
					case State.FixName:
						// Whitespace or '=' ends the name. A '/', as in "<br/>", or any character
						// that cannot appear in a name skips the rest of the tag.
						if ((fixMode & FixMode.ToLowerCase) == FixMode.ToLowerCase && Char.IsUpper(ch))
						{
							ch = Char.ToLower(ch);
						}
						else if (Char.IsWhiteSpace(ch) || ch == '=')
						{
							_state = State.Idle;
						}
						else if (ch == '/')
						{
							_state = State.SkipTag;
						}
						else if (!IsValidTagNameLetter(ch))
						{
							_state = State.SkipTag;
						}
						break;
					case State.SkipString:
						if (ch == '"')
						{
							_state = State.Idle;
						}
						break;
				}
			}

			if (consume)
				_thereIsPeeked = false;
			else
			{
				_thereIsPeeked = true;
				_peekedChar = ch;
			}
		}

		/// <summary>
		/// Called only with non-negative values from Peek and Read, so the cast to char keeps the
		/// character.
		/// </summary>
		private void FixLetter(ref Int32 ch, Boolean consume)
		{
			var charCh = (char) ch;
			FixLetter(ref charCh, consume);
			ch = charCh;
		}

		/// <summary>
		/// Letters, underscore and colon may start a name. Digits, hyphens and periods are allowed
		/// only after the first character.
		/// </summary>
		private Boolean IsValidFirstTagNameLetter(Char ch)
		{
			return Char.IsLetter(ch) || ch == '_' || ch == ':';
		}

		private Boolean IsValidTagNameLetter(Char ch)
		{
			return IsValidFirstTagNameLetter(ch) || Char.IsDigit(ch) || ch == '-' || ch == '.';
		}

		#endregion Private methods
	}
}
