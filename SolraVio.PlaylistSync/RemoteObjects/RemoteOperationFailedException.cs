/*
 * Exception for failed remote operations. The parameterless constructor uses a fixed default
 * message, and the others pass the message and inner exception to Exception.
 */
using System;

namespace SolraVio.PlaylistSync.RemoteObjects
{
	public class RemoteOperationFailedException : Exception
    {
        public RemoteOperationFailedException()
            : base("Remote operation failed")
        {
        }

        public RemoteOperationFailedException(string message)
            : base(message)
        {
        }

        public RemoteOperationFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
