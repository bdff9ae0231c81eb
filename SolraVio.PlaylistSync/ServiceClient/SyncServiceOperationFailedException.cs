/*
 * Exception for sync service calls that return a code other than Ok. Only the constructor taking a
 * code sets ResponseCode and puts the code's name in the message, for example "Synchronisation
 * service operation failed with code:PlaylistNotFound". The other constructors leave ResponseCode
 * at its default.
 */
using System;
using SolraVio.PlaylistSync.RemoteObjects;
using SyncPlaylistMySql.WCFService.Entities;

namespace SolraVio.PlaylistSync.ServiceClient
{
    public class SyncServiceOperationFailedException : RemoteOperationFailedException
    {
        #region CONSTRUCTORS
        public SyncServiceOperationFailedException()
            : base ("Synchronisation service operation failed")
        {
        }

        public SyncServiceOperationFailedException(ResponseCodeType responseCode)
            : base(string.Format("Synchronisation service operation failed with code:{0}", responseCode))
        {
            ResponseCode = responseCode;
        }

        public SyncServiceOperationFailedException(string message)
            : base(message)
        {
        }

        public SyncServiceOperationFailedException(string message, Exception innerException)
            : base (message, innerException)
        {
        }
        #endregion

        #region PROPERTIES

        public ResponseCodeType ResponseCode { get; private set; }

        #endregion
    }
}
