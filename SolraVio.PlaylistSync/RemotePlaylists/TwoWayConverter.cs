/*
 * Copies a track or a playlist into a new object made by the given factory. The direction, such as
 * remote to local, depends on which factory is passed. Tracks get their id and every descriptive
 * field. Playlists get only their id and name, so their tracks have to be converted separately.
 * Any other object gives null.
 */
using System;
using fmf = SolraVio.PlaylistSync.RemotePlaylists;

namespace SolraVio.PlaylistSync.RemotePlaylists
{
	using RemoteObjects;

    public class TwoWayConverter
    {
        private static TwoWayConverter _localToRemoteConverter = null;

        private TwoWayConverter()
        {
        }

        /// <summary>
        /// The instance is created on the first read and reused after that.
        /// </summary>
        public static TwoWayConverter Instance
        {
            get
            {
                if (null == _localToRemoteConverter)
                {
                    _localToRemoteConverter = new TwoWayConverter();
                }
                return _localToRemoteConverter;
            }
        }

        public IRemoteObject Convert(IRemoteObject iRemoteObject, IFactory iFactory)
        {
            // Tracks are tested before playlists, so an object that implements both interfaces is
            // converted as a track.
            if (iRemoteObject is IRemoteTrack)
            {
                IRemoteTrack remoteTrack = iRemoteObject as IRemoteTrack;
                // The factory creates the target with the source's id, so the copy keeps the same
                // Id as the original.
                IRemoteTrack track = iFactory.CreateTrack(remoteTrack.Id);
                track.Name = remoteTrack.Name;
                track.AlbumName = remoteTrack.AlbumName;
                track.AlbumYear = remoteTrack.AlbumYear;
                track.ArtistName = remoteTrack.ArtistName;
                track.ArtistMbid = remoteTrack.ArtistMbid;
                track.Duration = remoteTrack.Duration;
                return track;
            }
            else if (iRemoteObject is IRemotePlaylist)
            {
                IRemotePlaylist remotePlaylist = iRemoteObject as IRemotePlaylist;
                IRemotePlaylist playlist = iFactory.CreatePlaylist(remotePlaylist.Id);
                playlist.Name = remotePlaylist.Name;
                return playlist;
            }
            return null;
        }
    }
}
