using SolraVio.PlaylistSync.RemoteObjects;

namespace SolraVio.PlaylistSync.RemotePlaylists
{
    /// <summary>
    /// The ordered list of playlists of one side; the sync locks it for the whole pass.
    /// </summary>
    public interface IRemoteStorage : IRemoteList<IRemotePlaylist>, ILockableObject
    {
    }
}
