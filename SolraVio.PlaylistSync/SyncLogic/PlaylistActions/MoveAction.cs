/*
 * Records a reorder within a container as a pair of indices and replays it on the destination
 * storage. DoExecute finds the container by ContainerId and calls Move(FromIndex, ToIndex).
 * ElementId is stored and persisted but is not used to locate anything. DoMerge never consults
 * ActionsMerger, but other actions merging against a move still see it as an IListAction.
 */
using System;
using System.Globalization;
using System.Xml;
using SolraVio.PlaylistSync.RemoteObjects;
using SolraVio.PlaylistSync.SyncLogic.Actions;

namespace SolraVio.PlaylistSync.SyncLogic.PlaylistActions
{
    public class MoveAction : ActionBase, IListAction
    {
        public MoveAction()
        {
        }

        /// <summary>
        /// elementId defaults to Guid.Empty, which is what a playlist-level move from
        /// StorageController gets. Track moves pass the track id.
        /// </summary>
        public MoveAction(Guid containerId, int fromIndex, int toIndex, DateTime timeStamp, Guid elementId = new Guid())
        {
            ContainerId = containerId;
            ElementId = elementId;
            FromIndex = fromIndex;
            ToIndex = toIndex;
            TimeStamp = timeStamp;
        }

        public Guid ContainerId { get; set; }

        public Guid ElementId { get; set; }

        /// <summary>
        /// The positions reported by the collection change before (FromIndex) and after (ToIndex)
        /// the move. They are replayed as they are, without checking them against the container's
        /// contents.
        /// </summary>
        public int FromIndex { get; private set; }

        public int ToIndex { get; private set; }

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

                // Positions are used directly, so whatever sits at FromIndex in the destination is
                // moved, whatever its id.
                destinationContainer.Move(FromIndex, ToIndex);
            }
            catch (Exception ex)
            {
                throw new ActionExecutionException("Move", ex);
            }
        }

        /// <summary>
        /// Whatever the target, merging against this move reports NoConfilcts. For example, a
        /// rename passed as the target still gets NoConfilcts.
        /// </summary>
        protected override ActionMergeResult DoMerge(IAction target)
        {
            return ActionMergeResult.NoConfilcts;
        }

        /// <summary>
        /// All four attributes are required. ElementId must be present even for a playlist-level
        /// move, and DoSave always writes it. Non-numeric or out-of-range indices make Int32.Parse
        /// throw.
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

            attrV = element.GetAttribute("FromIndex");
            if (!String.IsNullOrEmpty(attrV))
            {
                FromIndex = Int32.Parse(attrV);
            }
            else
            {
                throw new System.IO.IOException("Necessary attribute FromIndex wasn't found");
            }

            attrV = element.GetAttribute("ToIndex");
            if (!String.IsNullOrEmpty(attrV))
            {
                ToIndex = Int32.Parse(attrV);
            }
            else
            {
                throw new System.IO.IOException("Necessary attribute ToIndex wasn't found");
            }
        }

        protected override void DoSave(XmlElement element)
        {
            element.SetAttribute("ContainerId", ContainerId.ToString());
            element.SetAttribute("ElementId", ElementId.ToString());
            // Invariant culture fixes the number format, including the minus sign, whatever the
            // machine's locale.
            element.SetAttribute("FromIndex", FromIndex.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("ToIndex", ToIndex.ToString(CultureInfo.InvariantCulture));
        }
    }
}
