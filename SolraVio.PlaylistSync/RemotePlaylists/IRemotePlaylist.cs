/*
 * A remote list of remote tracks that also carries a name.
 */
using System;
using SolraVio.PlaylistSync.RemoteObjects;

namespace SolraVio.PlaylistSync.RemotePlaylists
{
    public interface IRemotePlaylist : IRemoteList<IRemoteTrack>
    {
        String Name { get; set; }
    }
}
