/*
 * Exception carrying a DiffSearcherCode; when built from a code, the code's name becomes the
 * message.
 */
using System;
using System.Runtime.Serialization;

namespace SolraVio.PlaylistSync.SyncLogic.Diff
{
    [Serializable]
    public class DiffSearcherException : Exception
    {
        public readonly DiffSearcherCode Code;

        #region base constructors

        public DiffSearcherException (DiffSearcherCode code)
            : base (code.ToString ())
        {
            Code = code;
        }

        /// <summary>
        /// With no arguments, both the message and the code come from Succeeded.
        /// </summary>
        public DiffSearcherException ()
            : base (DiffSearcherCode.Succeeded.ToString ())
        {
            Code = DiffSearcherCode.Succeeded;
        }

        /// <summary>
        /// The message-only constructors leave Code at the enum's default value.
        /// </summary>
        public DiffSearcherException (string message)
            : base (message)
        {
        }

        public DiffSearcherException (string message, Exception inner)
            : base (message, inner)
        {
        }

        protected DiffSearcherException (
            SerializationInfo info,
            StreamingContext context)
            : base (info, context)
        {
        }
        #endregion

    }
}
