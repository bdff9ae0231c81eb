/*
 * Wraps one track entity from the sync service. Its metadata setters write the entity and then
 * call SyncTrack. SyncTrack does nothing while the chain from track to playlist to storage has no
 * service provider, and throws otherwise, so metadata can be edited only on tracks that do not
 * reach the service. RemotePlaylist sets Playlist on insert and clears it in Remove(IRemoteTrack).
 */
using System;
using SolraVio.PlaylistSync.RemoteObjects;
using SolraVio.PlaylistSync.RemotePlaylists;

namespace SolraVio.PlaylistSync.PlaylistsSyncService
{
    internal class RemoteTrack : IRemoteTrack
    {
        private Guid _id;
        private SyncPlaylistMysql.Domain.Entities.Track _targetTrack;
        private RemotePlaylist _playlist;
        
        /// <summary>
        /// Detached track with a new entity holding only this Guid as a string.
        /// </summary>
        public RemoteTrack(Guid id)
        {
            _id = id;
            
            _targetTrack = new SyncPlaylistMysql.Domain.Entities.Track();
            _targetTrack.Guid = _id.ToString();
        }

        /// <summary>
        /// Guid.Parse throws if the entity's Guid string is not a valid GUID.
        /// </summary>
        public RemoteTrack(SyncPlaylistMysql.Domain.Entities.Track targetTrack)
        {
            _targetTrack = targetTrack;
            _id = Guid.Parse(targetTrack.Guid);
        }

        public string Name
        {
            get { return _targetTrack.Name; }
            set
            {
                // An unchanged value returns early and never reaches SyncTrack; the same pattern
                // holds for every metadata setter.
                if (_targetTrack.Name == value)
                {
                    return;
                }

                _targetTrack.Name = value;
                SyncTrack();
            }
        }

        public string AlbumName
        {
            get { return _targetTrack.AlbumName; }
            set
            {
                if (_targetTrack.AlbumName == value)
                {
                    return;
                }

                _targetTrack.AlbumName = value;
                SyncTrack();
            }
        }

        public int? AlbumYear
        {
            get { return _targetTrack.AlbumYear; }
            set
            {
                if (_targetTrack.AlbumYear == value)
                {
                    return;
                }

                _targetTrack.AlbumYear = value;
                SyncTrack();
            }
        }

        public string ArtistMbid
        {
            get { return _targetTrack.ArtistMbid; }
            set
            {
                if (_targetTrack.ArtistMbid == value)
                {
                    return;
                }

                _targetTrack.ArtistMbid = value;
                SyncTrack();
            }
        }

        public string ArtistName
        {
            get { return _targetTrack.ArtistName; }
            set
            {
                if (_targetTrack.ArtistName == value)
                {
                    return;
                }

                _targetTrack.ArtistName = value;
                SyncTrack();
            }
        }

        public TimeSpan Duration
        {
            get
            {
                // Stored as whole seconds; a missing value reads as zero.
                return _targetTrack.Duration == null
                    ? new TimeSpan()
                    : TimeSpan.FromSeconds(_targetTrack.Duration.Value);
            }

            set
            {
                if (_targetTrack.Duration != null && TimeSpan.FromSeconds(_targetTrack.Duration.Value) == value)
                {
                    return;   
                }

                // The cast drops fractions: 90.7 seconds is stored as 90. The check above compares
                // the stored whole seconds with the new value, so setting 90.7 again still reaches
                // SyncTrack.
                _targetTrack.Duration = (int?)value.TotalSeconds;
                SyncTrack();
            }
        }
        public Guid Id
        {
            get { return _id; }
        }

        public DateTime LastModificationTime
        {
            get { return EpochTime.FromUnixTime(_targetTrack.LastModificationTime); }
        }

        public SyncPlaylistMysql.Domain.Entities.Track TargetTrack
        {
            get { return _targetTrack; }
        }

        public RemotePlaylist Playlist
        {
            get { return _playlist; }
            set
            {
                // A track can be given an owner once or cleared with null; switching directly
                // between two playlists throws.
                if (_playlist != null && value != null)
                {
                    throw new InvalidOperationException("This track have already got owner playlist");
                }
                _playlist = value;
            }
        }

        public ISyncServiceProvider ServiceProvider
        {
            // Resolves through the playlist to its storage; null when either is missing.
            get { return Playlist == null ? null: Playlist.ServiceProvider; }
        }

        private void SyncTrack()
        {
            // Tracks that do not reach a service provider accept edits locally; any track that
            // does reach one rejects them.
            if (ServiceProvider == null)
            {
                return;
            }

            throw new InvalidOperationException("Track is readonly object");
        }
    }
}
