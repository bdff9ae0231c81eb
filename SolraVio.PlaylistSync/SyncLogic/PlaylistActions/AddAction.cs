/*
 * Records that an element was added to a container and replays it by copying the element from the
 * source storage into the destination. DoExecute looks up the container in the destination and the
 * element in the source, converts the element with the destination's factory, and appends it.
 * DoLoad and DoSave keep the two ids as XML attributes. DoMerge hands conflict rules to the shared
 * ActionsMerger, with this action as the base.
 */
using System;
using System.Xml;
using SolraVio.PlaylistSync.RemoteObjects;
using SolraVio.PlaylistSync.RemotePlaylists;
using SolraVio.PlaylistSync.SyncLogic.Actions;

namespace SolraVio.PlaylistSync.SyncLogic.PlaylistActions
{
    public class AddAction : ActionBase, IAddAction
    {
        public AddAction()
        {
        }

        public AddAction(Guid containerId, Guid elementId, DateTime timeStamp)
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
                IRemoteStorage destStorage = syncContext.Destination.RemotePlaylistStorage;
                if (destStorage == null)
                {
                    throw new ActionExecutionException("destStorage is null");
                }
                IRemoteStorage srcStorage = syncContext.Source.RemotePlaylistStorage;

                IRemoteObjectList destinationContainer = new ObjectQuery(destStorage).QueryObject(ContainerId) as IRemoteObjectList;
                if (destinationContainer == null)
                {
                    throw new ActionExecutionException("destinationContainer is null");
                }

                IRemoteObject sourceElement = new ObjectQuery(srcStorage).QueryObject(ElementId);
                IRemoteObject destinationElement = TwoWayConverter.Instance.Convert(sourceElement, syncContext.Destination.Factory);

                if (destinationElement == null)
                {
                    throw new ActionExecutionException("destinationElement is null");
                }
                // Insert at Count appends, so the element always lands at the end of the
                // container, whatever its position in the source.
                destinationContainer.Insert(destinationContainer.Count, destinationElement);
            }
            catch (Exception ex)
            {
                // Every failure inside the try, including the ActionExecutionExceptions thrown
                // above, is rewrapped here. Callers see one exception, and its inner exception
                // names the actual cause.
                throw new ActionExecutionException("Add", ex);
            }
        }

        protected override ActionMergeResult DoMerge(IAction target)
        {
            return ActionsMerger.Instance.Merge(target, this);
        }

        /// <summary>
        /// Both ids are required. A missing or empty attribute throws IOException, and a value that
        /// is not a Guid makes Guid.Parse throw FormatException.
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

        /// <summary>
        /// Writes the attributes DoLoad reads, in Guid's default format, which Guid.Parse accepts,
        /// so a saved action loads back with the same ids.
        /// </summary>
        protected override void DoSave(XmlElement element)
        {
            element.SetAttribute("ContainerId", ContainerId.ToString());
            element.SetAttribute("ElementId", ElementId.ToString());
        }
    }
}
