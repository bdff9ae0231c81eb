/*
 * Presents the user's playlists on the sync service as a list whose inserts, removes and moves are
 * each sent to the service as one call. Lock and Unlock nest through a counter. The first Lock
 * asks the service to lock and starts an in-memory playlist cache; the last Unlock asks it to
 * unlock, turns off each cached playlist's track cache and drops the list. While locked,
 * ValidateCache fills the cache from the service before any change, so index-based edits apply to
 * a full list; while unlocked, every read goes to the service. Every request passes the current
 * token from the ISyncServiceProvider given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolraVio.PlaylistSync.RemoteObjects;
using SolraVio.PlaylistSync.RemotePlaylists;
using SolraVio.PlaylistSync.ServiceClient;

namespace SolraVio.PlaylistSync.PlaylistsSyncService
{
    
    internal class RemoteStorage : IRemoteStorage
    {
        private ISyncServiceProvider _serviceProvider;
        /// <summary>
        /// Nesting depth of Lock calls; the service is contacted only on the step from 0 to 1 and
        /// the step from 1 to 0.
        /// </summary>
        private int _lockCounter;
        /// <summary>
        /// Non-null only between DoLock and DoUnlock; an empty list counts as not loaded.
        /// </summary>
        private List<RemotePlaylist> _cachedItems;

        private Guid _id;
        
        public RemoteStorage(ISyncServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            _serviceProvider = serviceProvider;
            // The same fixed identifier for every storage instance, not taken from the service.
            _id = Guid.Parse("{2855BBDD-2206-4387-8DC2-9B96935686C2}");
        }

        #region IRemoteObject Members

        public Guid Id
        {
            get { return _id; }
        }

        public DateTime LastModificationTime
        {
            get
            {
                // Not cached: each read is a service call whose Unix time is converted by
                // EpochTime.
                CheckIsServiceAvailable();
                var response = ServiceProvider.Service.GetLastModificationTime(ServiceProvider.Token);
                CheckResponse(response);
                return EpochTime.FromUnixTime(response.LastModificationTime);
            }
        }

        #endregion

        #region IRemoteList<IRemotePlaylist> Members

        public int Count
        {
            get
            {
                //If cached items exists we can get count without querying the service
                if (GetCachedItems() == null)
                {
                    // While unlocked, or locked with nothing loaded yet, the count comes from the
                    // user's info on the service.
                    CheckIsServiceAvailable();
                    SyncPlaylistMySql.WCFService.Entities.ResponseMessageUser response =
                        ServiceProvider.Service.GetUserInfo(ServiceProvider.Token);
                    CheckResponse(response);
                    return response.Entry.PlaylistCount;
                }
                return _cachedItems.Count;
            }
        }

        public void Insert(int index, IRemotePlaylist item)
        {
            // Only a RemotePlaylist can be sent, since the request needs its TargetPlaylist
            // entity.
            RemotePlaylist playlist = item as RemotePlaylist;
            if (playlist == null)
            {
                throw new ArgumentException("Item must be of type 'RemotePlaylist'");
            }

            // Loads the cache first when locked, so a cache holding only this new playlist is not
            // mistaken for a loaded one.
            ValidateCache();

            CheckIsServiceAvailable();
            
            SyncPlaylistMySql.WCFService.Entities.ResponseMessage response =
                ServiceProvider.Service.InsertPlaylist(ServiceProvider.Token, index, playlist.TargetPlaylist);
            CheckResponse(response);
            // Attaching after the Ok response lets the playlist's later renames and track calls
            // reach the service through this storage.
            playlist.Storage = this;
            if (_cachedItems != null)
            {
                _cachedItems.Insert(index, playlist);
            }
        }
        
        public void Remove(IRemotePlaylist item)
        {
            RemotePlaylist playlist = item as RemotePlaylist;
            if (playlist == null)
            {
                throw new ArgumentException("Item must be of type 'RemotePlaylist'");
            }

            ValidateCache();

            CheckIsServiceAvailable();
            SyncPlaylistMySql.WCFService.Entities.ResponseMessage response =
                ServiceProvider.Service.DeletePlaylist(ServiceProvider.Token, playlist.Id.ToString());
            CheckResponse(response);
            // Detaches the playlist, so its renames and track calls no longer reach the service
            // through this storage.
            playlist.Storage = null;
            if (_cachedItems != null)
            {
                _cachedItems.Remove(playlist);
            }
        }

        public void Insert(int index, IRemoteObject item)
        {
            IRemotePlaylist playlist = item as IRemotePlaylist;
            if (playlist == null)
            {
                throw new ArgumentException("Item must be of type 'IRemotePlaylist'");
            }

            Insert(index, playlist);
        }

        public void Remove(IRemoteObject item)
        {
            IRemotePlaylist playlist = item as IRemotePlaylist;
            if (playlist == null)
            {
                throw new ArgumentException("Item must be of type 'IRemotePlaylist'");
            }

            Remove(playlist);
        }

        public void Remove(Guid id)
        {
            ValidateCache();

            CheckIsServiceAvailable();

            SyncPlaylistMySql.WCFService.Entities.ResponseMessage response =
                ServiceProvider.Service.DeletePlaylist(ServiceProvider.Token, id.ToString());
            
            CheckResponse(response);
            if (_cachedItems != null)
            {
                // If no cached playlist has that id, List.Remove(null) changes nothing.
                _cachedItems.Remove(_cachedItems.FirstOrDefault(x => x.Id == id));
            }
        }


        public void Move(int fromIndex, int toIndex)
        {
            ValidateCache();

            CheckIsServiceAvailable();
            SyncPlaylistMySql.WCFService.Entities.ResponseMessage response =
                ServiceProvider.Service.MovePlaylist(ServiceProvider.Token, fromIndex, toIndex);
            CheckResponse(response);

            if (_cachedItems != null)
            {
                // Example: cached [P, Q, R] with Move(2, 0) becomes [P, Q] and then [R, P, Q];
                // equal indexes still send a request.
                RemotePlaylist track = _cachedItems[fromIndex];
                _cachedItems.RemoveAt(fromIndex);
                _cachedItems.Insert(toIndex, track);
            }
        }

        IRemoteObject IRemoteObjectList.GetItem(Guid id)
        {
            return GetItem(id);
        }

        IEnumerable<IRemoteObject> IRemoteObjectList.GetItems()
        {
            return GetItems();
        }

        public IEnumerable<IRemotePlaylist> GetItems()
        {
            // Null when unlocked or not loaded, so the list comes from the service.
            IEnumerable<RemotePlaylist> playlists = GetCachedItems();
            if (playlists == null)
            {
                CheckIsServiceAvailable();
                SyncPlaylistMySql.WCFService.Entities.ResponseMessagePlaylistList response = ServiceProvider.Service.GetPlaylists(ServiceProvider.Token);
                CheckResponse(response);
                // The playlists are created once; when locked the same objects are also cached.
                playlists = response.Entry.Select(item => new RemotePlaylist(item, false)
                {
                    Storage = this, 
                    IsCacheEnabled = ((_cachedItems != null) ? true : false)
                }).ToList();
                if (_cachedItems != null)
                {
                    _cachedItems.AddRange(playlists);
                }
            }
            return playlists;
        }

        public IRemotePlaylist GetItem(Guid id)
        {
            // Cache first. A playlist fetched on a miss gets this storage and track caching that
            // matches the lock state, but it is not added to the storage cache.
            ValidateCache();

            RemotePlaylist item = GetCachedItem(id);
            if (item == null)
            {
                CheckIsServiceAvailable();
                SyncPlaylistMySql.WCFService.Entities.ResponseMessagePlaylist response =
                    ServiceProvider.Service.GetPlaylist(ServiceProvider.Token, id.ToString());

                // PlaylistNotFound gives null instead of an exception, so it is tested before
                // CheckResponse.
                if (response.Code == SyncPlaylistMySql.WCFService.Entities.ResponseCodeType.PlaylistNotFound)
                {
                    return null;
                }

                CheckResponse(response);

                item = new RemotePlaylist(response.Entry, false) {Storage = this, IsCacheEnabled = ((_cachedItems != null) ? true : false)};
            }
            return item;
        }

        public ISyncServiceProvider ServiceProvider
        {
            get { return _serviceProvider; }
        }

        /// <summary>
        /// Only the first Lock calls the service; the counter rises after DoLock, so a failed lock
        /// leaves it at 0.
        /// </summary>
        public void Lock()
        {
            if (_lockCounter == 0)
            {
                DoLock();
            }

            _lockCounter++;
        }

        /// <summary>
        /// Example: Lock, Lock, Unlock, Unlock takes the counter through 1, 2, 1 and 0, and only
        /// the last Unlock calls DoUnlock; an extra Unlock throws.
        /// </summary>
        public void Unlock()
        {
            if (_lockCounter == 0)
            {
                throw new InvalidOperationException("Cannot unlock unlocked storage");
            }

            if (_lockCounter == 1)
            {
                // The counter is reset before DoUnlock, so the storage counts as unlocked even if
                // the service unlock then throws.
                _lockCounter = 0;
                DoUnlock();    
            }
            else
            {
                _lockCounter--;
            }
            
        }

        private void DoLock()
        {
            CheckIsServiceAvailable();
            CheckResponse(ServiceProvider.Service.Lock(ServiceProvider.Token));
            // A fresh empty list that the next GetItems or ValidateCache fills.
            _cachedItems = new List<RemotePlaylist>();
        }

        private void DoUnlock()
        {
            CheckIsServiceAvailable();
            CheckResponse(ServiceProvider.Service.Unlock(ServiceProvider.Token));

            // Turning off each cached playlist's track cache sends those objects back to the
            // service for their tracks.
            foreach (RemotePlaylist item in _cachedItems)
            {
                item.IsCacheEnabled = false;
            }

            _cachedItems.Clear();
            _cachedItems = null;
        }

        #endregion

        #region Helper methods

        private void CheckIsServiceAvailable()
        {
            // ServiceProvider needs no null check because the constructor rejects null.
            if (ServiceProvider.Service == null)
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
            if (response.Code == SyncPlaylistMySql.WCFService.Entities.ResponseCodeType.Ok)
            {
                return;
            }

            throw new SyncServiceOperationFailedException(response.Code);
        }

        private RemotePlaylist GetCachedItem(Guid id)
        {
            RemotePlaylist item = null;
            if (_cachedItems != null)
            {
                item = _cachedItems.FirstOrDefault(x => x.Id == id);
            }

            return item;
        }
        private IEnumerable<RemotePlaylist> GetCachedItems()
        {
            // An empty list is treated as not loaded, so a locked storage with no playlists
            // queries the service on every read.
            return ((_cachedItems != null) && _cachedItems.Count > 0)
                ? _cachedItems
                : null;
        }

        private void ValidateCache()
        {
            // Called for its side effect of loading the cache while locked; when unlocked it
            // fetches the list and drops it.
            GetItems();
        }
        #endregion
    }
}
