/*
 * Records that an element was removed from a container and replays the removal on the destination
 * storage. DoExecute finds the container by ContainerId, searches for ElementId inside that
 * container only, and removes what it finds. Any failure is rewrapped as an
 * ActionExecutionException named Delete. Because it implements IDeleteAction, ActionsMerger uses
 * its delete rules whenever this action is either side of a merge. DoLoad and DoSave keep the two
 * ids as XML attributes.
 */
using System;
using System.Xml;
using SolraVio.PlaylistSync.RemoteObjects;
using SolraVio.PlaylistSync.SyncLogic.Actions;

namespace SolraVio.PlaylistSync.SyncLogic.PlaylistActions
{
    public class DeleteAction : ActionBase, IDeleteAction
    {
        public DeleteAction()
        {
        }

        public DeleteAction(Guid containerId, Guid elementId, DateTime timeStamp)
        {
            ContainerId = containerId;
            ElementId = elementId;
            TimeStamp = timeStamp;
        }

        public Guid ContainerId { get; set; }

        public Guid ElementId { get; set; }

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

                ObjectQuery objQuery = new ObjectQuery(destStorage);
                var destinationContainer = objQuery.QueryObject(ContainerId) as IRemoteObjectList;

                if (destinationContainer == null)
                {
                    throw new ActionExecutionException("destinationContainer is null");
                }

                // The second query is scoped to the container, so an element with this id that
                // lives elsewhere in the storage is not found and the action fails.
                objQuery = new ObjectQuery(destinationContainer);
                var sourceElement = objQuery.QueryObject(ElementId);
                if (sourceElement == null)
                {
                    throw new ActionExecutionException("sourceElement is null");
                }
                destinationContainer.Remove(sourceElement);
            }
            catch (Exception ex)
            {
                throw new ActionExecutionException("Delete", ex);
            }
        }

        /// <summary>
        /// This action is passed as the base. A target that is also a delete always gets
        /// NoConfilcts.
        /// </summary>
        protected override ActionMergeResult DoMerge(IAction target)
        {
            return ActionsMerger.Instance.Merge(target, this);
        }

        /// <summary>
        /// Both ids must be present and parse as Guids. Otherwise IOException or FormatException is
        /// thrown.
        /// </summary>
        protected override void DoLoad(XmlElement element)
        {
            string attrV;
            attrV = element.GetAttribute("ContainerId");
            if (!String.IsNullOrEmpty(attrV))
            {
                ContainerId = Guid.Parse(attrV);
            }
            else
            {
                throw new System.IO.IOException("Necessary attribute ContainerId wasn't found");
            }

            attrV = element.GetAttribute("ElementId");
            if (!String.IsNullOrEmpty(attrV))
            {
                ElementId = Guid.Parse(attrV);
            }
            else
            {
                throw new System.IO.IOException("Necessary attribute ElementId wasn't found");
            }
        }

        protected override void DoSave(XmlElement element)
        {
            element.SetAttribute("ContainerId", ContainerId.ToString());
            element.SetAttribute("ElementId", ElementId.ToString());
        }
    }
}
