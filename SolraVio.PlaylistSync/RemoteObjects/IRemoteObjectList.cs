/*
 * Ordered list of remote objects that is itself a remote object, with a count, index-based insert
 * and move, removal by item or Guid, and lookup.
 */
using System;
using System.Collections.Generic;

namespace SolraVio.PlaylistSync.RemoteObjects
{
    public interface IRemoteObjectList : IRemoteObject
    {
        Int32 Count { get; }
        void Insert(Int32 index, IRemoteObject item);
        void Remove(IRemoteObject item);
        void Remove(Guid id);
        void Move(Int32 fromIndex, int toIndex);
        IRemoteObject GetItem(Guid id);
        IEnumerable<IRemoteObject> GetItems();
    }
}
