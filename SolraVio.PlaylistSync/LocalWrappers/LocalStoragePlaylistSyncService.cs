/*
 * Supplies the local side of playlist sync. It wraps a PlaylistStorage in a LocalStorageWrapper
 * and pairs it with a LocalFactory, so converted items come out as local wrappers that this
 * storage accepts.
 */
using SolraVio.PlaylistSync.RemotePlaylists;
using SolraVio.PlaylistSync.RemoteObjects;
using SolraVio.PlaylistSync.ServiceClient;

namespace SolraVio.PlaylistSync.LocalWrappers
{
	using Playback.Playlists;

    internal class LocalStoragePlaylistSyncService : IRemotePlaylistsService
    {
        private IFactory _factory;
        private LocalStorageWrapper _storage;
        
        /// <summary>
        /// A null storage makes the LocalStorageWrapper constructor throw ArgumentNullException
        /// here.
        /// </summary>
        public LocalStoragePlaylistSyncService(PlaylistStorage playlistStorage)
        {
            _factory = new LocalFactory();
            _storage = new LocalStorageWrapper(playlistStorage);
        }
                
        #region IRemotePlaylistsManager

        public IFactory Factory
        {
            get { return _factory; }
        }

        public IRemoteStorage RemotePlaylistStorage
        {
            get { return _storage; }
        }

        #endregion
    }
}
