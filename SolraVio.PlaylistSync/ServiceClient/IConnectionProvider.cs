/*
 * Supplies the playlist sync service client used for remote calls.
 */
namespace SolraVio.PlaylistSync.ServiceClient
{
    public interface IConnectionProvider
    {
        ISyncPlaylistService SyncPlaylistService { get; }
    }
}
