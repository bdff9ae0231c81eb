/*
 * Records a new name for a playlist and replays it by setting Name on the matching playlist in the
 * destination storage. As an IPropertyChangeAction it goes through the property-change rules of
 * ActionsMerger, where the newer rename of the same element wins. DoLoad and DoSave keep the id
 * and the name as XML attributes.
 */
using System;
using System.Xml;
using SolraVio.PlaylistSync.RemoteObjects;
using SolraVio.PlaylistSync.RemotePlaylists;
using SolraVio.PlaylistSync.SyncLogic.Actions;

namespace SolraVio.PlaylistSync.SyncLogic.PlaylistActions
{
    public class RenamePlaylistAction : ActionBase, IPropertyChangeAction
    {
        public RenamePlaylistAction()
        {
        }

        public RenamePlaylistAction(Guid elementId, string newName, DateTime timeStamp)
        {
            ElementId = elementId;
            NewName = newName;
            TimeStamp = timeStamp;
        }

        public Guid ElementId { get; private set; }

        /// <summary>
        /// Only the constructor and DoLoad set this.
        /// </summary>
        public string NewName { get; private set; }

        protected override void DoExecute(object context)
        {
            var syncContext = context as PlaylistSyncContext;
            if (syncContext == null || syncContext.Destination == null)
            {
                throw new ActionExecutionException("syncContext or syncContext.Destination is null");
            }

            try
            {
                var destStorage = syncContext.Destination.RemotePlaylistStorage;
                if (destStorage == null)
                {
                    throw new ActionExecutionException("destStorage is null");
                }

                var objQuery = new ObjectQuery(destStorage);
                // The id must resolve to an IRemotePlaylist. Any other object, or none, fails the
                // action.
                var destinationElement = objQuery.QueryObject(ElementId) as IRemotePlaylist;
                if (destinationElement == null)
                {
                    throw new ActionExecutionException("destinationElement is null");
                }

                destinationElement.Name = NewName;
            }
            catch (Exception ex)
            {
                throw new ActionExecutionException("Rename", ex);
            }
        }

        protected override ActionMergeResult DoMerge(IAction target)
        {
            return ActionsMerger.Instance.Merge(target, this);
        }

        /// <summary>
        /// ElementId must parse as a Guid and NewName must be non-empty. Otherwise IOException is
        /// thrown, or FormatException from Guid.Parse.
        /// </summary>
        protected override void DoLoad(XmlElement element)
        {
            string attrV;
            attrV = element.GetAttribute("ElementId");
            if (!String.IsNullOrEmpty(attrV))
            {
                ElementId = Guid.Parse(attrV);
            }
            else
            {
                throw new System.IO.IOException("Necessary attribute ListId wasn't found");
            }

            attrV = element.GetAttribute("NewName");
            if (!String.IsNullOrEmpty(attrV))
            {
                NewName = attrV;
            }
            else
            {
                throw new System.IO.IOException("Necessary attribute NewName wasn't found");
            }
        }

        /// <summary>
        /// NewName is written as it is. XmlElement escapes quotes and markup characters when the
        /// document is written.
        /// </summary>
        protected override void DoSave(XmlElement element)
        {
            element.SetAttribute("ElementId", ElementId.ToString());
            element.SetAttribute("NewName", NewName);
        }
    }
}
