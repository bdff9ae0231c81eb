using System;
using Un4seen.Bass;

namespace SolraVio.BassPlayer
{
    /// <summary>
    /// Tells why the player could not open or play its stream.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorEventArgs"/> class.
        /// </summary>
        public ErrorEventArgs(BASSError error)
        {
            Error = error;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The BASS error code.
        /// </summary>
        public BASSError Error { get; private set; }

        #endregion
    }
}
