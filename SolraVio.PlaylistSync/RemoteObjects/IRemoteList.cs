/*
 * Typed view over IRemoteObjectList that limits items to T and adds typed insert, remove, Guid
 * lookup and enumeration.
 */
using System;
using System.Collections.Generic;

namespace SolraVio.PlaylistSync.RemoteObjects
{
    public interface IRemoteList<T> : IRemoteObjectList where T : IRemoteObject
    {
        void Insert(Int32 index, T item);
        void Remove(T item);
        T GetItem(Guid id);
        IEnumerable<T> GetItems();
    }
}
