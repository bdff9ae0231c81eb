/*
 * Base for log actions that keeps the time stamp and routes the public IAction and XML calls to
 * the abstract Do* hooks a subclass fills in. Save writes one child element named after the
 * runtime type, holding the subclass's data plus a TimeStamp attribute. Load reads the subclass's
 * data first and then requires that attribute.
 */
using System;
using System.Xml;

namespace SolraVio.PlaylistSync.SyncLogic.Actions
{
    public abstract class ActionBase : IAction, IXmlSerializableAction
    {
        private DateTime _timeStamp;

        protected ActionBase (DateTime timeStamp)
        {
            _timeStamp = timeStamp;
        }

        /// <summary>
        /// Leaves the time stamp at DateTime.MinValue until Load or a subclass sets it, which suits
        /// an action that is created empty and then filled from XML.
        /// </summary>
        protected ActionBase ()
        {
        }

        protected abstract void
            DoExecute (object context);

        protected abstract ActionMergeResult DoMerge (IAction target);

        protected abstract void DoLoad (XmlElement element);

        protected abstract void DoSave (XmlElement element);

        #region Implementation of IAction

        public void Execute (object context)
        {
            DoExecute (context);
        }

        public ActionMergeResult Merge (IAction target)
        {
            return DoMerge (target);
        }

        public DateTime TimeStamp
        {
            get { return _timeStamp; }
            protected set
            {
                if (_timeStamp == value) {
                    return;
                }

                _timeStamp = value;
            }
        }

        public string Name
        {
            // This is the name of ActionBase itself, not of the runtime subclass. The element
            // names that Save writes come from GetType instead.
            get { return typeof (ActionBase).Name; }
        }

        #endregion

        #region Implementation IXmlSerializableAction

        public void Load (XmlElement element)
        {
            // DoLoad runs before the time stamp check, so when the attribute is missing the
            // subclass fields are already filled by the time the IOException is thrown.
            DoLoad (element);

            var timeStampAttribute = element.GetAttribute ("TimeStamp");
            if (!string.IsNullOrEmpty (timeStampAttribute)) {
                TimeStamp = DateTime.Parse (timeStampAttribute);
            }
            else {
                throw new System.IO.IOException ("Necessary attribute TimeStamp wasn't found");
            }
        }

        public void Save (XmlElement element)
        {
            var actionElement = element.OwnerDocument.CreateElement (GetType ().Name);
            DoSave (actionElement);
            // ToString writes the time in the current culture's format, and Load reads it back
            // with DateTime.Parse.
            actionElement.SetAttribute ("TimeStamp", TimeStamp.ToString ());
            element.AppendChild (actionElement);
        }

        #endregion
    }
}
