/*
 * Wraps one playlist entity from the sync service and exposes its tracks as a list whose edits go
 * straight to the service. Each track-changing call that reaches the service first runs
 * ValidateCache and checks that a service and a login token exist. It then sends the request, and
 * only after an Ok response does it update the local entity, the track's owner and, when enabled,
 * the in-memory track cache. The playlist reaches the service only through its owning
 * RemoteStorage, so a playlist without storage can be renamed locally but makes no service calls.
 * RemoteStorage enables the track cache on playlists it creates while locked and disables it on
 * unlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolraVio.PlaylistSync.RemoteObjects;
using SolraVio.PlaylistSync.RemotePlaylists;
using SolraVio.PlaylistSync.ServiceClient;

namespace SolraVio.PlaylistSync.PlaylistsSyncService
{
    internal class RemotePlaylist : IRemotePlaylist
    {
        #region FIELDS

        private Guid _id;
        private RemoteStorage _storage;
        /// <summary>
        /// Service-side entity: Name, Count and LastModificationTime read from it, and insert and
        /// remove adjust its TrackCount locally.
        /// </summary>
        private SyncPlaylistMysql.Domain.Entities.Playlist _targetPlaylist;
        /// <summary>
        /// Track cache: null while caching is off, and an empty list counts as not yet loaded.
        /// </summary>
        private List<RemoteTrack> _cachedItems;
        private bool _isCacheEnabled;

        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// Detached playlist with a new entity carrying only this Guid as a string; it has no
        /// storage until RemoteStorage.Insert attaches it.
        /// </summary>
        public RemotePlaylist(Guid id)
        {
            _id = id;

            _targetPlaylist = new SyncPlaylistMysql.Domain.Entities.Playlist();
            _targetPlaylist.Guid = _id.ToString();
        }

        /// <summary>
        /// Wraps an entity received from the service; Guid.Parse throws if the entity's Guid string
        /// is not a valid GUID.
        /// </summary>
        public RemotePlaylist(SyncPlaylistMysql.Domain.Entities.Playlist targetPlaylist, bool useCache = false)
        {
            if (targetPlaylist == null)
            {
                throw new ArgumentNullException("targetPlaylist");
            }

            _targetPlaylist = targetPlaylist;
            _id = Guid.Parse(_targetPlaylist.Guid);

            if (useCache)
            {
                _cachedItems = new List<RemoteTrack>();
            }
            
        }

        #endregion
        
        #region METHODS

        /// <summary>
        /// Empties and drops the cache, so later reads go to the service.
        /// </summary>
        private void PurgeCache()
        {
            if (_cachedItems != null)
            {
                _cachedItems.Clear();
            }

            _cachedItems = null;
        }

        /// <summary>
        /// Keeps any existing list but empties it, so the next GetItems reloads from the service.
        /// </summary>
        private void CreateCache()
        {
            if (_cachedItems == null)
            {
                _cachedItems = new List<RemoteTrack>();
            }

            _cachedItems.Clear();
        }

        #endregion

        #region IRemotePlaylist Members

        public Guid Id
        {
            get { return _id; }
        }

        public DateTime LastModificationTime
        {
            get { return EpochTime.FromUnixTime(_targetPlaylist.LastModificationTime); }
        }

        public int Count
        {
            get { return _targetPlaylist.TrackCount; }
        }

        public bool IsCacheEnabled
        {
            get { return _isCacheEnabled; }
            set
            {
                // An unchanged value returns early, so enabling twice does not wipe tracks already
                // loaded.
                if (_isCacheEnabled == value)
                {
                    return;
                }

                _isCacheEnabled = value;
                if (_isCacheEnabled)
                {
                    CreateCache();
                }
                else
                {
                    PurgeCache();
                }
            }
        }

        public void Insert(int index, IRemoteTrack item)
        {
            // Only a RemoteTrack can be sent, since the request needs its TargetTrack entity.
            RemoteTrack track = item as RemoteTrack;
            if (track == null)
            {
                throw new ArgumentException("Item must be of type 'RemoteTrack'");
            }
                
            // Loads the cache before the change. Inserting into an empty cache would leave it
            // holding one track, and GetItems would then return that partial list instead of
            // reloading.
            ValidateCache();

            CheckIsServiceAvailable();
            SyncPlaylistMySql.WCFService.Entities.ResponseMessage response =
                ServiceProvider.Service.InsertTrack(ServiceProvider.Token, Id.ToString(), index, track.TargetTrack);

            // A non-Ok response throws here, before the track owner, the count or the cache
            // change.
            CheckResponse(response);
         
            track.Playlist = this;
            // Count reads TrackCount, so it follows the change for the next insert position.
            _targetPlaylist.TrackCount++;

            if (IsCacheEnabled)
            {
                // Follows the requested position: with cached [A, B], Insert(1, C) gives [A, C,
                // B], and TrackCount goes from 2 to 3.
                _cachedItems.Insert(index, track);
            }
        }

        /// <summary>
        /// Returns null when caching is off or the cache is empty, which tells GetItem to ask the
        /// service.
        /// </summary>
        private RemoteTrack GetCachedItem(Guid id)
        {
            RemoteTrack item = null;
            if (IsCacheEnabled && _cachedItems.Count > 0)
            {
                item = _cachedItems.FirstOrDefault(x => x.Id == id);
            }

            return item;
        }


        public void Remove(IRemoteTrack item)
        {
            RemoteTrack track = item as RemoteTrack;
            if (track == null)
            {
                throw new ArgumentException("Item must be of type 'RemoteTrack'");
            }

            ValidateCache();

            CheckIsServiceAvailable();
            // The delete request names only the track's id, not this playlist.
            SyncPlaylistMySql.WCFService.Entities.ResponseMessage response = ServiceProvider.Service.DeleteTrack(ServiceProvider.Token, track.Id.ToString());
            CheckResponse(response);

            // Clears the owner so the same track object can be inserted into a playlist again.
            track.Playlist = null;
            _targetPlaylist.TrackCount--;
            if (IsCacheEnabled)
            {
                _cachedItems.Remove(track);
            }
        }


        public void Insert(int index, IRemoteObject item)
        {
            IRemoteTrack track = item as IRemoteTrack;
            if (track == null)
            {
                throw new ArgumentException("Item must be of type 'IRemoteTrack'");
            }

            Insert(index, track);
        }

        public void Remove(IRemoteObject item)
        {
            IRemoteTrack track = item as IRemoteTrack;
            if (track == null)
            {
                throw new ArgumentException("Item must be of type 'IRemoteTrack'");
            }

            Remove(track);
        }

        /// <summary>
        /// Deletes by id alone. If no cached track matches, FirstOrDefault gives null and
        /// List.Remove(null) changes nothing.
        /// </summary>
        public void Remove(Guid id)
        {
            ValidateCache();

            CheckIsServiceAvailable();
            SyncPlaylistMySql.WCFService.Entities.ResponseMessage response = ServiceProvider.Service.DeleteTrack(ServiceProvider.Token, id.ToString());
            CheckResponse(response);
            _targetPlaylist.TrackCount--;

            if (IsCacheEnabled)
            {
                _cachedItems.Remove(_cachedItems.FirstOrDefault(x => x.Id == id));
            }
        }

        public void Move(int fromIndex, int toIndex)
        {
            // Equal indexes return before any service call.
            if (fromIndex == toIndex)
            {
                return;
            }

            ValidateCache();

            CheckIsServiceAvailable();
            SyncPlaylistMySql.WCFService.Entities.ResponseMessage response = ServiceProvider.Service.MoveTrack(ServiceProvider.Token, Id.ToString(), fromIndex, toIndex);
            CheckResponse(response);

            if (IsCacheEnabled)
            {
                // Reorders the cache by removing and then inserting: [A, B, C] with Move(0, 2)
                // becomes [B, C] and then [B, C, A].
                RemoteTrack track = _cachedItems[fromIndex];
                _cachedItems.RemoveAt(fromIndex);
                _cachedItems.Insert(toIndex, track);
            }
        }

        /// <summary>
        /// Explicit IRemoteObjectList members forward to the typed versions.
        /// </summary>
        IRemoteObject IRemoteObjectList.GetItem(Guid id)
        {
            return GetItem(id);
        }

        IEnumerable<IRemoteObject> IRemoteObjectList.GetItems()
        {
            return GetItems();
        }

        /// <summary>
        /// Looks in the cache first, then asks the service; a track fetched this way is attached to
        /// this playlist but not added to the cache.
        /// </summary>
        public IRemoteTrack GetItem(Guid id)
        {
            ValidateCache();

            RemoteTrack item = GetCachedItem(id);

            if (item == null)
            {
                CheckIsServiceAvailable();
                SyncPlaylistMySql.WCFService.Entities.ResponseMessageTrack response =
                    ServiceProvider.Service.GetTrack(ServiceProvider.Token, id.ToString());
                
                // TrackNotFound is tested before CheckResponse, so a missing track yields null
                // instead of an exception.
                if (response.Code == SyncPlaylistMySql.WCFService.Entities.ResponseCodeType.TrackNotFound)
                {
                    return null;
                }

                CheckResponse(response);
                
                item = new RemoteTrack(response.Entry) { Playlist = this };
            }
            
            return item;
        }

        /// <summary>
        /// Hands out the cache list itself, so callers holding it see later inserts, removes and
        /// moves made through this playlist.
        /// </summary>
        private IEnumerable<RemoteTrack> GetCachedItems()
        {
            IEnumerable<RemoteTrack> result = null;
            if (IsCacheEnabled && _cachedItems.Count > 0)
            {
                result = _cachedItems;
            }

            return result;
        }

        public IEnumerable<IRemoteTrack> GetItems()
        {
            // Null means caching is off or nothing is loaded yet, so the tracks come from the
            // service.
            IEnumerable<RemoteTrack> tracks = GetCachedItems();
            if (tracks == null)
            {

                CheckIsServiceAvailable();

                SyncPlaylistMySql.WCFService.Entities.ResponseMessageTrackList response =
                    ServiceProvider.Service.GetTracks(ServiceProvider.Token, Id.ToString());

                CheckResponse(response);

                // The Select is run once into a list, so with caching on the returned tracks are
                // the same objects as the cached ones.
                tracks = response.Entry.Select(item => new RemoteTrack(item) {Playlist = this}).ToList();

                // Filling the empty cache here is what ValidateCache relies on before each change.
                if (IsCacheEnabled)
                {
                    _cachedItems.AddRange(tracks);
                }
            }
            return tracks;
        }

        #endregion
        
        #region PROPERTIES

        public string Name
        {
            get { return _targetPlaylist.Name; }
            set
            {
                // An unchanged name sends nothing; a new one is stored, then SyncPlaylist sends
                // the whole entity.
                if (_targetPlaylist.Name == value)
                {
                    return;
                }

                _targetPlaylist.Name = value;
                SyncPlaylist();
            }
        }

        public RemoteStorage Storage
        {
            get { return _storage; }
            set
            {
                // A playlist may be attached once or detached with null; moving it straight from
                // one storage to another throws.
                if (_storage != null && value != null)
                {
                    throw new InvalidOperationException("This playlist have already got owner storage");
                }
                _storage = value;
            }
        }

        public SyncPlaylistMysql.Domain.Entities.Playlist TargetPlaylist
        {
            get { return _targetPlaylist; }
        }

        public ISyncServiceProvider ServiceProvider
        {
            // Null while detached, and CheckIsServiceAvailable then throws for any service call.
            get { return _storage == null ? null: _storage.ServiceProvider; }
        }

        #endregion

        #region Helper methods

        private void ValidateCache()
        {
            // Called only for its side effect. With caching on and the cache empty it loads every
            // track; with caching off it still queries the service and the result is dropped.
            GetItems();
        }

        private void SyncPlaylist()
        {
            // Detached playlists skip the update, so the name stays local until the entity is sent
            // with InsertPlaylist.
            if (ServiceProvider == null)
            {
                return;
            }

            CheckIsServiceAvailable();
            ServiceProvider.Service.UpdatePlaylist(ServiceProvider.Token, Id.ToString(), _targetPlaylist);
        }

        private void CheckIsServiceAvailable()
        {
            // The provider and service are checked before the token, so an offline service is
            // reported even when nobody is logged in.
            if (ServiceProvider == null || ServiceProvider.Service == null)
            {
                throw new InvalidOperationException("Service is offline or not available");
            }

            if (string.IsNullOrEmpty(ServiceProvider.Token))
            {
                throw new InvalidOperationException("User is not logged in");
            }
        }

        private void CheckResponse(SyncPlaylistMySql.WCFService.Entities.ResponseMessage response)
        {
            // Any code other than Ok becomes a SyncServiceOperationFailedException carrying that
            // code.
            if (response.Code == SyncPlaylistMySql.WCFService.Entities.ResponseCodeType.Ok)
            {
                return;
            }

            throw new SyncServiceOperationFailedException(response.Code);
        }

        #endregion
    }
}
