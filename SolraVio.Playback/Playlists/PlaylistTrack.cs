using System;
using System.Threading;

namespace SolraVio.Playback.Playlists
{
    /// <summary>
    /// One track of a playlist, described by its tags.
    /// </summary>
    public class PlaylistTrack
    {
        #region Fields

        private readonly Object _syncRoot = new Object();

        #endregion

        #region Properties

        /// <summary>
        /// Identifies the track; Guid.Empty while it has none.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Title of the track.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Album the track is on.
        /// </summary>
        public string AlbumName { get; set; }

        /// <summary>
        /// MusicBrainz id of the artist.
        /// </summary>
        public string ArtistMbid { get; set; }

        /// <summary>
        /// Name of the artist.
        /// </summary>
        public string ArtistName { get; set; }

        /// <summary>
        /// Year the album came out.
        /// </summary>
        public int AlbumYear { get; set; }

        /// <summary>
        /// Length of the track.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// The playlist holding the track; null while it is in none.
        /// </summary>
        public Playlist Playlist { get; internal set; }

        #endregion

        #region Methods

        /// <summary>
        /// Waits until no other thread holds the track, then holds it.
        /// </summary>
        public void Lock()
        {
            Monitor.Enter(_syncRoot);
        }

        /// <summary>
        /// Releases one Lock of the calling thread.
        /// </summary>
        public void Unlock()
        {
            Monitor.Exit(_syncRoot);
        }

        #endregion
    }
}
