/*
 * Builds actions by name from a table of creator delegates, which is how ActionLog turns each XML
 * element name it reads into an action.
 */
using System;
using System.Collections.Generic;

namespace SolraVio.PlaylistSync.SyncLogic.Actions
{
    public class ActionFactory : IActionFactory
    {
        private Dictionary<string, Func<IAction>> _creators;

        public ActionFactory (Dictionary<string, Func<IAction>> creators = null)
        {
            if (creators != null) {
                // The caller's dictionary is kept, not copied, so entries added to it later are
                // visible here.
                _creators = creators;
            }
            else {
                _creators = new Dictionary<string, Func<IAction>> ();
            }
        }

        #region Implementation of IActionFactory

        public IAction Create (string name)
        {
            // A name with no registered creator throws KeyNotFoundException from the dictionary
            // indexer.
            return _creators[name] ();
        }

        public Dictionary<string, Func<IAction>>
            Creators
        {
            get { return _creators; }
        }

        #endregion
    }
}
