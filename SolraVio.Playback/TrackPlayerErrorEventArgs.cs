using System;

namespace SolraVio.Playback
{
    /// <summary>
    /// Tells the listeners of <see cref="IPlayer.ErrorOccured"/> what went wrong in a token player.
    /// </summary>
    public class TrackPlayerErrorEventArgs : EventArgs
    {
        #region Nested types

        /// <summary>
        /// Kinds of player errors.
        /// </summary>
        public enum ErrorKind
        {
            /// <summary>
            /// The cause is not known.
            /// </summary>
            UnknownError,

            /// <summary>
            /// The track could not be loaded.
            /// </summary>
            TrackNotLoaded,

            /// <summary>
            /// The player failed while playing.
            /// </summary>
            PlayerError
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="TrackPlayerErrorEventArgs"/> class.
        /// </summary>
        public TrackPlayerErrorEventArgs(ErrorKind error)
        {
            Error = error;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The kind of the error.
        /// </summary>
        public ErrorKind Error { get; private set; }

        #endregion
    }
}
