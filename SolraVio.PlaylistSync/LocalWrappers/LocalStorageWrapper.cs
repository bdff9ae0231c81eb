/*
 * Presents a PlaylistStorage as an IRemoteStorage whose items are playlists. Reads go straight to
 * the storage's Playlists collection and wrap each Playlist in a new LocalPlaylistWrapper. Insert
 * and Remove accept only LocalPlaylistWrapper items and unwrap them. The IRemoteObject overloads
 * cast to IRemotePlaylist and forward to the typed ones. Removal refuses to take the last
 * playlist, and locking is passed to the storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolraVio.Playback.Playlists;
using SolraVio.PlaylistSync.RemotePlaylists;
using SolraVio.PlaylistSync.RemoteObjects;

namespace SolraVio.PlaylistSync.LocalWrappers
{
    public class LocalStorageWrapper : IRemoteStorage
    {
        private PlaylistStorage _playlistStorage;
		/// <summary>
		/// Copied from the storage at construction; the setter changes only this copy, not
		/// playlistStorage.Id.
		/// </summary>
		private Guid _id;

        public LocalStorageWrapper(PlaylistStorage playlistStorage)
        {
			if(null == playlistStorage)
			{
				throw new ArgumentNullException("playlistStorage");
			}
            _playlistStorage = playlistStorage;
			_id = playlistStorage.Id;
        }

        #region IRemotePlaylistsList

        public Guid Id
        {
            get
            {
                return _id;
            }
			set
			{
				_id = value;
			}
        }
		public DateTime LastModificationTime
		{
			get
			{
				return DateTime.MinValue;
			}
		}

        public int Count
        {
            get 
            {
                return _playlistStorage.Playlists.Count;
            }
        }

        #region IList

        /// <summary>
        /// The index is not used, because the playlist is appended with Add.
        /// </summary>
        public void Insert(int index, IRemotePlaylist item)
        {
            LocalPlaylistWrapper localPlaylist = item as LocalPlaylistWrapper;
            if (null == localPlaylist)
            {
                throw new ArgumentException("Item must be of type 'LocalPlaylistWrapper'");
            }

            _playlistStorage.Playlists.Add(localPlaylist.TargetPlaylist); 
        }

        public void Remove(IRemotePlaylist item)
        {
            LocalPlaylistWrapper localPlaylist = item as LocalPlaylistWrapper;
            if (null == localPlaylist)
            {
                throw new ArgumentException("Item must be of type 'LocalPlaylistWrapper'");
			}
			// When exactly one playlist remains, removal throws a plain Exception rather than
			// ArgumentException.
			if (1 == _playlistStorage.Playlists.Count)
			{
				//NOTE: threre must be at least one playlist in the storage
				throw new Exception("Try to delete last playlist");
			}

            _playlistStorage.Playlists.Remove(localPlaylist.TargetPlaylist);
        }

        #endregion

        #region IRemoteObjectsList

        public void Insert(int index, IRemoteObject item)
        {
            IRemotePlaylist playlist = item as IRemotePlaylist;
            if (null == playlist)
            {
				throw new ArgumentException("Item must be of type 'IRemotePlaylist'");
            }


			this.Insert(index, playlist);
		}

        public void Remove(IRemoteObject item)
        {
            IRemotePlaylist playlist = item as IRemotePlaylist;
            if (null == playlist)
            {
				throw new ArgumentException("Item must be of type 'IRemotePlaylist'");
            }

            this.Remove(playlist);
        }

		/// <summary>
		/// Removes through Remove(IRemotePlaylist), so the last playlist is protected here too.
		/// </summary>
		public void Remove(Guid id)
		{
			// GetItem('s like operation) 
			Playlist playlist = _playlistStorage.Playlists.ToList().Find(x => x.Id == id);
			// An unknown id throws ArgumentException rather than being ignored.
			if (null != playlist)
			{
				this.Remove(new LocalPlaylistWrapper(playlist));
			}
			else
			{
				throw new ArgumentException("Playlist with such Id was not found in PlaylistStorage");
			}
		}

        public void Move(int fromIndex, int toIndex)
        {
            _playlistStorage.Playlists.Move(fromIndex, toIndex);
        }

        IRemoteObject IRemoteObjectList.GetItem(Guid id)
        {
            return this.GetItem(id);
        }

        IEnumerable<IRemoteObject> IRemoteObjectList.GetItems()
        {
            return this.GetItems();
        }

        #endregion

        #region IRemotePlaylistsList

        /// <summary>
        /// Returns null for an unknown id; each match comes back as a new wrapper over the stored
        /// Playlist.
        /// </summary>
        public IRemotePlaylist GetItem(Guid id)
        {
            Playlist localPlaylist = _playlistStorage.Playlists.FirstOrDefault(x => x.Id == id);

            if (null != localPlaylist)
            {
                return new LocalPlaylistWrapper(localPlaylist);
            }
            return null;
        }

        #endregion

        #region IRemotePlaylistsEnumerators

        /// <summary>
        /// The projection is lazy, so each enumeration creates new wrappers.
        /// </summary>
        public IEnumerable<IRemotePlaylist> GetItems()
        {
            return _playlistStorage.Playlists.Select(x => new LocalPlaylistWrapper(x));
        }

        #endregion

        #endregion

		#region ILockableObject

		public void Lock()
		{
			_playlistStorage.Lock();
		}

		public void Unlock()
		{
			_playlistStorage.Unlock();
		}

		#endregion
	}
}
