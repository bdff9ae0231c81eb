using System.Collections.ObjectModel;

namespace SolraVio.Playback.Playlists
{
    /// <summary>
    /// Tracks of one playlist. A track added here gets the playlist as its Playlist before
    /// listeners hear of it; a removed track loses it.
    /// </summary>
    public class PlaylistTrackCollection : OwnedCollection<PlaylistTrack>
    {
        #region Constructor

        /// <summary>
        /// Creates the track list of a playlist.
        /// </summary>
        public PlaylistTrackCollection(Playlist owner)
            : base(owner)
        {
        }

        #endregion

        #region Methods

        protected override void InsertItem(int index, PlaylistTrack item)
        {
            item.Playlist = (Playlist)Owner;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, PlaylistTrack item)
        {
            this[index].Playlist = null;
            item.Playlist = (Playlist)Owner;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Playlist = null;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (PlaylistTrack track in this)
            {
                track.Playlist = null;
            }
            base.ClearItems();
        }

        #endregion
    }
}
