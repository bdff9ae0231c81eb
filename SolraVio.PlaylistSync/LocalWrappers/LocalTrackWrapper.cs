/*
 * Presents a PlaylistTrack as an IRemoteTrack, reading and writing each field straight through to
 * the wrapped track. A wrapper either creates a new PlaylistTrack for a given id, as LocalFactory
 * does, or wraps an existing one read from a playlist. TargetTrack hands back the underlying
 * object so LocalPlaylistWrapper can store it or remove it.
 */
using System;
using SolraVio.Playback.Playlists;
using SolraVio.PlaylistSync.RemoteObjects;
using SolraVio.PlaylistSync.RemotePlaylists;

namespace SolraVio.PlaylistSync.LocalWrappers
{
    internal class LocalTrackWrapper: IRemoteTrack
    {
        private PlaylistTrack _playlistTrack;

        public LocalTrackWrapper(Guid id)
        {
            _playlistTrack = new PlaylistTrack();
            _playlistTrack.Id = id;
        }

        public LocalTrackWrapper(PlaylistTrack playlistTrack)
        {
            _playlistTrack = playlistTrack;
        }

        #region IRemoteTrack

        public Guid Id
        {
            get
            {
                return _playlistTrack.Id;
            }
        }
		/// <summary>
		/// Local tracks have no modification time, so DateTime.MinValue is returned.
		/// </summary>
		public DateTime LastModificationTime
		{
			get
			{
				return DateTime.MinValue;
			}
		}

        public string Name
        {
            get
            {
                return _playlistTrack.Name;
            }
            set
            {
                // Each setter here skips the write when the value is unchanged.
                if (_playlistTrack.Name == value) return;
                _playlistTrack.Name = value;
            }
        }

        public string AlbumName
        {
            get
            {
                return _playlistTrack.AlbumName;
            }
            set
            {
                if (_playlistTrack.AlbumName == value) return;
                _playlistTrack.AlbumName = value;
            }
        }

        public int? AlbumYear
        {
            get
            {
                return _playlistTrack.AlbumYear;
            }
            set
            {
                if (_playlistTrack.AlbumYear == value) return;
                if (value.HasValue)
                {
                    _playlistTrack.AlbumYear = value.Value;
                }
            }
        }

        public string ArtistMbid
        {
            get
            {
                return _playlistTrack.ArtistMbid;
            }
            set
            {
                if (_playlistTrack.ArtistMbid == value) return;
                _playlistTrack.ArtistMbid = value;
            }
        }

        public string ArtistName
        {
            get
            {
                return _playlistTrack.ArtistName;
            }
            set
            {
                if (_playlistTrack.ArtistName == value) return;
                _playlistTrack.ArtistName = value;
            }
        }

        public TimeSpan Duration
        {
            get
            {
                return _playlistTrack.Duration;
            }
            set
            {
                if (_playlistTrack.Duration == value) return;
                _playlistTrack.Duration = value;
            }
        }

        #endregion

        /// <summary>
        /// Gives LocalPlaylistWrapper the underlying PlaylistTrack to insert into a playlist's
        /// Tracks or remove from it.
        /// </summary>
        public PlaylistTrack TargetTrack
        {
            get
            {
                return _playlistTrack;
            }
        }

		#region ILockableObject

		public void Lock()
		{
			_playlistTrack.Lock();
		}

		public void Unlock()
		{
			_playlistTrack.Unlock();
		}

		#endregion
	}
}
