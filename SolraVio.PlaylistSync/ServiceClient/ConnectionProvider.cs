/*
 * Supplies the sync service client. A service passed to the constructor is used as given;
 * otherwise a new SyncPlaylistServiceClient is created, and the property stays fixed after
 * construction.
 */
using System.ServiceModel.Channels;
using SolraVio.PlaylistSync.ServiceClient;
using IConnectionProvider = SolraVio.PlaylistSync.ServiceClient.IConnectionProvider;

namespace SolraVio.PlaylistSync.ServiceClient
{
    public class ConnectionProvider : IConnectionProvider
    {
        public ISyncPlaylistService SyncPlaylistService { get; private set; }
        
        public ConnectionProvider(ISyncPlaylistService mockService = null)
        {
            if (mockService != null)
            {
                SyncPlaylistService = mockService;
                return;
            }
            SyncPlaylistService = new SyncPlaylistServiceClient();
        }
    }
}
