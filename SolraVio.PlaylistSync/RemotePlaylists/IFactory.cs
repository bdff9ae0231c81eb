/*
 * Creates a remote playlist or remote track for a given Guid.
 */
using System;

namespace SolraVio.PlaylistSync.RemotePlaylists
{
    public interface IFactory
    {
        IRemotePlaylist CreatePlaylist(Guid id);
        IRemoteTrack CreateTrack(Guid id);
    }
}
