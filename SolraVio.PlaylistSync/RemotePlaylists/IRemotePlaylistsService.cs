/*
 * Bundles the remote object factory with the remote playlist storage.
 */
namespace SolraVio.PlaylistSync.RemotePlaylists
{
    public interface IRemotePlaylistsService
    {
        IFactory Factory { get; }
        IRemoteStorage RemotePlaylistStorage { get; }
    }
}
