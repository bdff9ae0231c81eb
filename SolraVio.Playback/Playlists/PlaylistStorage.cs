using System;
using System.Threading;

namespace SolraVio.Playback.Playlists
{
    /// <summary>
    /// All playlists of the player. Lock and Unlock guard the storage against other threads (the
    /// sync holds it while it changes the playlists); they nest and pair on one thread.
    /// </summary>
    public class PlaylistStorage
    {
        #region Fields

        private readonly Object _syncRoot = new Object();

        #endregion

        #region Constructor

        /// <summary>
        /// Creates an empty storage.
        /// </summary>
        public PlaylistStorage()
        {
            Playlists = new OwnedCollection<Playlist>(this);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Identifies the storage; Guid.Empty while it has none.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The playlists in their order; the collection's Owner is this storage.
        /// </summary>
        public OwnedCollection<Playlist> Playlists { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Waits until no other thread holds the storage, then holds it.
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
