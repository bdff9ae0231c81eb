/*
 * Ties a connection provider and an account manager to one RemoteStorage and one Factory, both
 * created in the constructor. The service passes itself to the storage as its
 * ISyncServiceProvider, so every storage, playlist and track request reads Service and Token
 * through it. Both values are read on each access rather than stored, so later calls use whatever
 * the connection provider and account manager hold at that moment.
 */
using System;
using SolraVio.PlaylistSync.AccountManagement;
using SolraVio.PlaylistSync.RemotePlaylists;
using SolraVio.PlaylistSync.ServiceClient;
using IFactory = SolraVio.PlaylistSync.RemotePlaylists.IFactory;

namespace SolraVio.PlaylistSync.PlaylistsSyncService
{
    public class PlaylistSyncService : IRemotePlaylistsService, ISyncServiceProvider
    {
        #region FIELDS

        private IFactory _factory;
        private RemoteStorage _storage;
        private IConnectionProvider _connectionProvider;
        private Manager _accountManager;

        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// Both arguments are checked for null before any field is set or the storage is built.
        /// </summary>
        public PlaylistSyncService(IConnectionProvider connectionProvider, Manager accountManager)
        {
            if (connectionProvider == null)
            {
                throw new ArgumentNullException("connectionProvider");
            }

            if (accountManager == null)
            {
                throw new ArgumentNullException("accountManager");
            }

            _connectionProvider = connectionProvider;
            _accountManager = accountManager;
         
            _factory = new Factory();
            _storage = new RemoteStorage(this);
        }

        #endregion

        #region PROPERTIES

        public IFactory Factory
        {
            get { return _factory; }
        }

        public IRemoteStorage RemotePlaylistStorage
        {
            get { return _storage; }
        }


        public ISyncPlaylistService Service
        {
            get { return _connectionProvider.SyncPlaylistService; }
        }

        public string Token
        {
            get { return _accountManager.Token; }
        }
        #endregion

    }
}
