/*
 * Creates local playlist and track wrappers around new in-memory Playlist and PlaylistTrack
 * objects with the given id, so converted items can go into local wrappers.
 */
using System;
using SolraVio.PlaylistSync.RemotePlaylists;
using SolraVio.PlaylistSync.RemoteObjects;

namespace SolraVio.PlaylistSync.LocalWrappers
{
    internal class LocalFactory : IFactory
    {
        public IRemotePlaylist CreatePlaylist(Guid id)
        {
            return new LocalPlaylistWrapper(id);
        }

        public IRemoteTrack CreateTrack(Guid id)
        {
            return new LocalTrackWrapper(id); 
        }
    }
}
