/*
 * Remote track metadata: name, album name and optional year, ArtistMbid, artist name and duration,
 * on top of IRemoteObject's id and time.
 */
using System;
using SolraVio.PlaylistSync.RemoteObjects;

namespace SolraVio.PlaylistSync.RemotePlaylists
{
    public interface IRemoteTrack : IRemoteObject
    {
        String Name { get; set; }
        String AlbumName { get; set; }
        int? AlbumYear { get; set; }
        String ArtistMbid { get; set; }
        String ArtistName { get; set; }

        TimeSpan Duration { get; set; }
    }
}
