/*
 * Presents a local Playlist as an IRemotePlaylist, so sync code can treat it like a remote one.
 * Reads and writes go straight to the wrapped Playlist and its Tracks collection. Insert and
 * Remove accept only LocalTrackWrapper items and unwrap them to their PlaylistTrack. The
 * IRemoteObject overloads cast to IRemoteTrack and forward to the typed ones. Lookups return new
 * wrappers around the stored tracks rather than kept instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolraVio.Playback.Playlists;
using SolraVio.PlaylistSync.RemotePlaylists;
using SolraVio.PlaylistSync.RemoteObjects;

namespace SolraVio.PlaylistSync.LocalWrappers
{
    public class LocalPlaylistWrapper : IRemotePlaylist
    {
        private Playlist _playlist;

        /// <summary>
        /// Builds a new, empty Playlist carrying the given id; LocalFactory uses this constructor.
        /// </summary>
        public LocalPlaylistWrapper(Guid id)
        {
            _playlist = new Playlist();
            _playlist.Id = id;
        }

		public LocalPlaylistWrapper(Playlist playlist)
        {
            _playlist = playlist;
        }

        #region IRemotePlaylist

        public Guid Id
        {
            get
            {
                return _playlist.Id;
            }
        }
		/// <summary>
		/// Local playlists carry no modification time, so DateTime.MinValue is returned.
		/// </summary>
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
                return _playlist.Tracks.Count;
            }
        }

        #region IList

        /// <summary>
        /// Only LocalTrackWrapper items can be inserted, because the underlying list holds
        /// PlaylistTrack objects; any other IRemoteTrack throws ArgumentException.
        /// </summary>
        public void Insert(int index, IRemoteTrack item)
        {
            LocalTrackWrapper localTrack = item as LocalTrackWrapper;
            if (null == localTrack)
            {
                throw new ArgumentException("Item must be of type 'LocalTrackWrapper'");
            }

            _playlist.Tracks.Insert(index, localTrack.TargetTrack);
        }

        public void Remove(IRemoteTrack item)
        {
            LocalTrackWrapper localTrack = item as LocalTrackWrapper;
            if (null == localTrack)
            {
                throw new ArgumentException("Item must be of type 'LocalTrackWrapper'");
            }

            _playlist.Tracks.Remove(localTrack.TargetTrack);
        }

        #endregion

        #region IRemoteObjectsList

        public void Insert(int index, IRemoteObject item)
        {
            IRemoteTrack track = item as IRemoteTrack;
            if (null == track)
            {
                throw new ArgumentException("Item must be of type 'IRemoteTrack'");
            }

            this.Insert(index, track);
        }

        public void Remove(IRemoteObject item)
        {
            IRemoteTrack track = item as IRemoteTrack;
            if (null == track)
            {
                throw new ArgumentException("Item must be of type 'IRemoteTrack'");
            }
            
            this.Remove(track);
        }

		/// <summary>
		/// Unlike GetItem, an unknown id throws ArgumentException instead of returning null. The
		/// tracks are copied to a list before the search.
		/// </summary>
		public void Remove(Guid id)
		{
			// GetItem('s like operation) 
			PlaylistTrack track =  _playlist.Tracks.ToList().Find(x => x.Id == id);
			if (null != track)
			{
				_playlist.Tracks.Remove(track);
			}
			else
			{
				throw new ArgumentException("Track with such Id was not found in Playlist");
			}			
		}

        public void Move(int fromIndex, int toIndex)
        {
            _playlist.Tracks.Move(fromIndex, toIndex);
        }

        /// <summary>
        /// Explicit implementation, so the non-generic interface gets the same result as the typed
        /// GetItem, including null for an unknown id.
        /// </summary>
        IRemoteObject IRemoteObjectList.GetItem(Guid id)
        {
            return this.GetItem(id);
        }

        IEnumerable<IRemoteObject> IRemoteObjectList.GetItems()
        {
            return this.GetItems();
        }

        #endregion

        #region IRemoteTracksList

        /// <summary>
        /// Returns null when no track has the id. Each call makes a new wrapper around the stored
        /// track, so changes made through it reach the playlist.
        /// </summary>
        public IRemoteTrack GetItem(Guid id)
        {
            PlaylistTrack track = _playlist.Tracks.FirstOrDefault(x => x.Id == id);
            if (null != track)
            {
                return new LocalTrackWrapper(track);
            }
            return null;
        }

        #endregion

        #region IRemoteTracksEnumerators

        public IEnumerable<IRemoteTrack> GetItems()
        {
            // The projection is lazy: wrappers are built while the result is enumerated, and new
            // ones are made on each pass.
            return _playlist.Tracks.Select(track => new LocalTrackWrapper(track));
        }

        #endregion


		public string Name
		{
			get
			{
				return _playlist.Name;
			}
			set
			{
				if (_playlist.Name == value) return;
				_playlist.Name = value;
			}
		}

        #endregion

        /// <summary>
        /// Exposes the wrapped Playlist so LocalStorageWrapper can add it to storage or remove it.
        /// </summary>
        public Playlist TargetPlaylist
        {
            get
            {
                return _playlist;
            }
        }


		#region ILockableObject

		public void Lock()
		{
			_playlist.Lock();
		}

		public void Unlock()
		{
			_playlist.Unlock();
		}

		#endregion
	}
}
