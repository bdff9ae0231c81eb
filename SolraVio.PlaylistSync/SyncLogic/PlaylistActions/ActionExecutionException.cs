/*
 * Internal exception for a failed action run, with the action name placed in front of a fixed
 * message.
 */
using System;

namespace SolraVio.PlaylistSync.SyncLogic.PlaylistActions
{
    class ActionExecutionException : Exception
    {
        public ActionExecutionException () : base ("Action execution failed")
        {
        }

        /// <summary>
        /// For example, "Rename" gives "Rename action execution failed", and a null name gives the
        /// fixed text with a leading space.
        /// </summary>
        public ActionExecutionException (string actionName) : base (string.Concat (actionName, " action execution failed"))
        {
        }

        public ActionExecutionException (string actionName, Exception innerException)
            : base (string.Concat (actionName, " action execution failed"), innerException)
        {
        }
    }
}
