using System;

namespace SolraVio.PlaylistParser
{
    /// <summary>
    /// Raised by a parser to end parsing with the given status.
    /// </summary>
    public class PlaylistParserException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlaylistParserException"/> class.
        /// </summary>
        /// <param name="status">The status the parsing ends with.</param>
        /// <param name="message">The message.</param>
        public PlaylistParserException(PlaylistParserStatus status, string message)
            : base(message)
        {
            Status = status;
        }

        /// <summary>
        /// The status the parsing ends with.
        /// </summary>
        public PlaylistParserStatus Status { get; private set; }
    }
}
