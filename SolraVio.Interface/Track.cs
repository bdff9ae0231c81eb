using System;

namespace SolraVio.Interface
{
    /// <summary>
    /// A track as the player knows it: its names, its length and, for a local or known source, its
    /// address.
    /// </summary>
    public class Track
    {
        #region Properties

        /// <summary>
        /// Address of the track's audio; a file URI for a local track, otherwise empty.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Length of the track in seconds.
        /// </summary>
        public int Duration { get; set; }

        /// <summary>
        /// Name of the track.
        /// </summary>
        public string TrackName { get; set; }

        /// <summary>
        /// The artist performing the track.
        /// </summary>
        public Artist RelatedArtist { get; set; }

        /// <summary>
        /// The album holding the track.
        /// </summary>
        public Album RelatedAlbum { get; set; }

        #endregion
    }

    /// <summary>
    /// An artist of a <see cref="Track"/>.
    /// </summary>
    public class Artist
    {
        /// <summary>
        /// Name of the artist.
        /// </summary>
        public string ArtistName { get; set; }
    }

    /// <summary>
    /// An album of a <see cref="Track"/>.
    /// </summary>
    public class Album
    {
        /// <summary>
        /// Name of the album.
        /// </summary>
        public string AlbumName { get; set; }
    }
}
