/*
 * Keeps an ordered, lock-guarded list of actions whose time stamps rise strictly, merging each new
 * action against the existing ones before it is added. Once bound to a file, the log is read from
 * that file, or the file is created. After that, every append or removal rewrites the whole file
 * as XML. Reading it back needs an IActionFactory that maps each element name to a new action
 * implementing IXmlSerializableAction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace SolraVio.PlaylistSync.SyncLogic.Actions
{
    public class ActionLog
    {
        #region base fields

        private List<IAction> _actions;
        private IActionFactory _actionFactory;

        private string _bindPath;
        private bool _isBinded;
        /// <summary>
        /// Guards the list and the bind state. Nested calls, such as MergeAction from AppendAction,
        /// take it again on the same thread, which Monitor allows.
        /// </summary>
        private readonly Object _thisLock;

        #endregion

        #region Constructors

        public ActionLog (IActionFactory actionFactory = null)
        {
            _actionFactory = actionFactory;
            _actions = new List<IAction> ();
            _thisLock = new object ();
        }

        #endregion

        #region public interface methods

        public void AppendAction (IAction action)
        {
            if (action == null) {
                throw new ArgumentNullException ("action");
            }

            lock (_thisLock) {
                // The snapshot is taken before the merge so the list can be restored if the time
                // stamp check fails.
                var actionsBeforeMerge = new List<IAction> (_actions);
                var mergeAction = MergeAction (action);
                // Null means an existing entry asked for the new action to be ignored. Any entries
                // the merge removed before that point stay removed.
                if (mergeAction == null) {
                    return;
                }

                var lastExistAction = _actions.LastOrDefault ();
                // Time stamps must strictly increase; an equal stamp is rejected too, and any
                // entries the merge removed are restored before the rejection.
                if (lastExistAction != null && lastExistAction.TimeStamp >= mergeAction.TimeStamp) {
                    _actions.Clear ();
                    _actions.AddRange (actionsBeforeMerge);
                    throw new ArgumentException ("Action time stamp is earlier than timestamp of last action in list");
                }

                _actions.Add (mergeAction);

                if (IsBinded) {
                    // The whole file is rewritten on every append.
                    Save (_bindPath);
                }
            }
        }

        public void RemoveAction (IAction action)
        {
            if (action == null) {
                throw new ArgumentNullException ("action");
            }

            lock (_thisLock) {
                _actions.Remove (action);

                if (IsBinded) {
                    Save (_bindPath);
                }
            }
        }

        public IAction MergeAction (IAction action)
        {
            if (action == null) {
                throw new ArgumentNullException ("action");
            }

            lock (_thisLock) {
                // Each existing entry judges the incoming action. NeedRemoveBase drops that entry,
                // NeedIgnoreTarget stops at once and returns null, and any other result keeps
                // both.
                for (var i = 0;i < _actions.Count;i++) {
                    var currentAction = _actions[i];
                    var mergeResult = currentAction.Merge (action);
                    if (mergeResult == ActionMergeResult.NeedIgnoreTarget) {
                        return null;
                    }
                    else if (mergeResult == ActionMergeResult.NeedRemoveBase) {
                        _actions.Remove (currentAction);
                        // Steps back so the element that shifted into slot i is checked next. For
                        // example, with [A,B,C] and B removed at i=1, i goes to 0 and the loop's
                        // increment lands on C.
                        i--;
                    }
                }
            }

            return action;
        }

        public void Bind (string bindPath, IActionFactory actionFactory = null)
        {
            lock (_thisLock) {
                // A factory passed here replaces the one from the constructor. With neither,
                // binding fails before any file is touched.
                if (_actionFactory == null && actionFactory == null) {
                    throw new InvalidOperationException ("Action factory must be set to perform binding");
                }

                if (actionFactory != null) {
                    _actionFactory = actionFactory;
                }

                if (_isBinded) {
                    // Binding again to the same path, compared ignoring case, does nothing. A
                    // different path first drops the in-memory entries through Unbind.
                    if (string.Compare(_bindPath, bindPath, true) == 0) {
                        return;
                    }
                    Unbind ();
                }

                if (File.Exists (bindPath)) {
                    // If the log was not bound before, entries already in memory stay and the
                    // file's entries are appended after them. On a read failure every entry is
                    // cleared.
                    Load (bindPath);
                }
                else {
                    // A missing file is created with the current entries, or with an empty
                    // ActionLog root when there are none.
                    Save (bindPath);
                }

                // These are set only after Load or Save succeeds, so a failure leaves the log
                // unbound.
                _isBinded = true;
                _bindPath = bindPath;
            }
        }

        public void Unbind ()
        {
            lock (_thisLock) {
                if (!IsBinded) {
                    return;
                }

                // This clears memory only; the bound file keeps its contents.
                _actions.Clear ();
                _bindPath = string.Empty;
                _isBinded = false;
            }
        }

        public IEnumerable<IAction> Actions
        {
            // Returns the internal list itself, so callers see later changes.
            get { return _actions; }
        }

        public string BindPath
        {
            get { return _bindPath; }
        }

        public bool IsBinded
        {
            get { return _isBinded; }
        }

        #endregion

        #region serialization/deserialization

        private void Load (string path)
        {
            try {
                var actionLogDoc = new XmlDocument ();
                // With no resolver, external references in the document such as DTDs are not
                // fetched.
                actionLogDoc.XmlResolver = null;
                using (var fileStream = File.OpenRead (path)) {
                    actionLogDoc.Load (fileStream);
                }

                if (actionLogDoc.DocumentElement != null) {
                    foreach (XmlElement element in actionLogDoc.DocumentElement.ChildNodes) {
                        // The element name selects the creator. The created action must implement
                        // IXmlSerializableAction, or the cast throws.
                        var serializableAction = (IXmlSerializableAction)_actionFactory.Create (element.Name);
                        serializableAction.Load (element);
                        _actions.Add ((IAction)serializableAction);
                    }
                }
            }
            catch (Exception) {
                _actions.Clear (); // reset here input data
                throw;
            }
        }

        private void Save (string path)
        {
            var actionLogDoc = new XmlDocument ();
            var actionLogElement = actionLogDoc.CreateElement ("ActionLog");
            // Each action appends its own child element under the ActionLog root, and the file at
            // path is then overwritten.
            foreach (IXmlSerializableAction action in _actions) {
                if (actionLogElement.OwnerDocument != null) {
                    action.Save (actionLogElement);
                }
            }

            actionLogDoc.AppendChild (actionLogElement);
            actionLogDoc.Save (path);
        }

        #endregion
    }

    public static class ActionLogChecker
    {
        public static bool IsEmpty (this ActionLog actionLog)
        {
            // A fresh enumerator that cannot advance means the log has no entries.
            if (actionLog.Actions.GetEnumerator ().MoveNext ()) {
                return false;
            }
            return true;
        }
    }
}
