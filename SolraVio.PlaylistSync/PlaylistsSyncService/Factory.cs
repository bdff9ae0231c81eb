/*
 * Creates detached RemotePlaylist and RemoteTrack objects whose new entities carry only the given
 * Guid and have no owning storage or playlist.
 */
using System;
using SolraVio.PlaylistSync.RemotePlaylists;
using IFactory = SolraVio.PlaylistSync.RemotePlaylists.IFactory;

namespace SolraVio.PlaylistSync.PlaylistsSyncService
{
    internal class Factory : IFactory
    {

        public IRemotePlaylist CreatePlaylist(Guid id)
        {
            return new RemotePlaylist(id);
        }

        public IRemoteTrack CreateTrack(Guid id)
        {
            return new RemoteTrack(id);
        }
    }
}
