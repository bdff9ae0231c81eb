/*
 * Pairs the source and destination playlist services that actions read from their execution
 * context.
 */
using SolraVio.PlaylistSync.RemotePlaylists;
using SolraVio.PlaylistSync.SyncLogic.Actions;

namespace SolraVio.PlaylistSync.SyncLogic.PlaylistActions
{
    public class PlaylistSyncContext 
    {
        public IRemotePlaylistsService Source { get; set; }

        public IRemotePlaylistsService Destination { get; set; }
    }
}
