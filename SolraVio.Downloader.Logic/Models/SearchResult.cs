/*
 * Groups incoming plugin tracks into albums keyed by album name and artist name, and uses fixed
 * placeholder names when either is missing. AppendTrack and PrependTrack both look up the album
 * with FindAlbumForTrack. They create one through CreateAlbumForTrack only when none matches, then
 * add the track unless the album already holds a track of the same name. Albums is an observable
 * collection, so adding albums or tracks raises change notifications that listeners can react to.
 */
using System.Collections.ObjectModel;
using System.Linq;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.Models
{
    public class SearchResult
    {
        #region fields

        /// <summary>
        /// These placeholder names are used both when creating albums and when matching them, so a
        /// track lacking an album or artist name joins the same placeholder album as earlier such
        /// tracks.
        /// </summary>
        private string _unknowAlbumName = "Unknown Album";
        private string _unknownArtistName = "Various Artists";

        #endregion fields

        #region constructors

        public SearchResult()
        {
            Albums = new ObservableCollection<Album>();
        }

        #endregion constructors

        #region properties

        public ObservableCollection<Album> Albums { get; private set; }

        #endregion properties

        #region public methods

        /// <summary>
        /// Adds at the end: a new album goes last in Albums and the track goes last in its album. A
        /// track whose name already exists in the album is dropped, and so is its isRelevant flag.
        /// </summary>
        public virtual void AppendTrack(ITrack nativeTrack, bool isRelevant = false)
        {
            var album = FindAlbumForTrack(nativeTrack);
            if (album == null)
            {
                album = CreateAlbumForTrack(nativeTrack);
                Albums.Add(album);
            }

            if (album.Tracks.All(t => t.Name != nativeTrack.TrackName))
            {
                var track = new Track(nativeTrack, isRelevant);
                track.Album = album;
                album.Tracks.Add(track);
            }
        }

        /// <summary>
        /// Works like AppendTrack but inserts at index 0, so a newly created album and the track
        /// both come first.
        /// </summary>
        public virtual void PrependTrack(ITrack nativeTrack, bool isRelevant = false)
        {
            var album = FindAlbumForTrack(nativeTrack);
            if (album == null)
            {
                album = CreateAlbumForTrack(nativeTrack, false);
                Albums.Insert(0, album);
            }

            if (album.Tracks.All(t => t.Name != nativeTrack.TrackName))
            {
                var track = new Track(nativeTrack, isRelevant);
                track.Album = album;
                album.Tracks.Insert(0, track);
            }
        }

        /// <summary>
        /// Picks the match rule by which names are null or empty; for example, a track with artist
        /// "X" and no album name matches the album named "Unknown Album" by artist "X". Comparisons
        /// use string ==, so they are ordinal and case-sensitive; returns null when nothing
        /// matches.
        /// </summary>
        public Album FindAlbumForTrack(ITrack nativeTrack)
        {
            Album album = null;
            if(string.IsNullOrEmpty(nativeTrack.AlbumName) && string.IsNullOrEmpty(nativeTrack.ArtistName))
            {
                album = Albums.FirstOrDefault(x => x.ArtistName == _unknownArtistName && x.Name == _unknowAlbumName);
            }
            else if(string.IsNullOrEmpty(nativeTrack.AlbumName))
            {
                album = Albums.FirstOrDefault(x => x.ArtistName == nativeTrack.ArtistName && x.Name == _unknowAlbumName);
            }
            else if(string.IsNullOrEmpty(nativeTrack.ArtistName))
            {
                album = Albums.FirstOrDefault(x => x.ArtistName == _unknownArtistName && x.Name == nativeTrack.AlbumName);
            }
            else
            {
                album = Albums.FirstOrDefault(x => x.Name == nativeTrack.AlbumName && x.ArtistName == nativeTrack.ArtistName);
            }

            return album;
        }

        #endregion public methods

        #region private methods

        /// <summary>
        /// Uses the same four cases as FindAlbumForTrack, so the next lookup finds the album
        /// created here. The first trailing flag is true when the album name was replaced by the
        /// placeholder, and the second when the artist name was; the year is passed only when both
        /// names are known.
        /// </summary>
        private Album CreateAlbumForTrack(ITrack nativeTrack, bool reversedOrder = false)
        {
            Album album = null;
            if(string.IsNullOrEmpty(nativeTrack.AlbumName) && string.IsNullOrEmpty(nativeTrack.ArtistName))
            {
                album = new Album(_unknowAlbumName, _unknownArtistName, nativeTrack.IsArtistNameNecessary(), null, true, true);
            }
            else if(string.IsNullOrEmpty(nativeTrack.AlbumName))
            {
                album = new Album(_unknowAlbumName, nativeTrack.ArtistName, nativeTrack.IsArtistNameNecessary(), null, true, false);
            }
            else if(string.IsNullOrEmpty(nativeTrack.ArtistName))
            {
                album = new Album(nativeTrack.AlbumName, _unknownArtistName, nativeTrack.IsArtistNameNecessary(), null, false, true);
            }
            else 
            {
                album = new Album(nativeTrack.AlbumName, nativeTrack.ArtistName, nativeTrack.IsArtistNameNecessary(), nativeTrack.AlbumYear, false, false);
            }

            return album;
        }

        #endregion private methods
    }
}
