/*
 * Pairs the playlist sync service client with the token string its operations take.
 */
using System.ServiceModel;
using SolraVio.PlaylistSync.ServiceClient;

namespace SolraVio.PlaylistSync.PlaylistsSyncService
{
    interface ISyncServiceProvider
    {
        ISyncPlaylistService Service { get; }
        string Token { get; }
    }
}
