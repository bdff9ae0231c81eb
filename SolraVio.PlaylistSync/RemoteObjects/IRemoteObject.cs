/*
 * Contract for synced objects: a Guid identity and their last modification time.
 */
using System;

namespace SolraVio.PlaylistSync.RemoteObjects
{
    public interface IRemoteObject
    {
        Guid Id { get; }
        DateTime LastModificationTime { get; }
    }
}
