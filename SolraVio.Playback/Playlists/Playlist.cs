using System;
using System.ComponentModel;
using System.Threading;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Playback.Playlists
{
    /// <summary>
    /// A named, ordered list of tracks. Name changes are announced through PropertyChanged.
    /// </summary>
    public class Playlist : INotifyPropertyChanged
    {
        #region Fields

        private readonly Object _syncRoot = new Object();
        private string _name;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates an empty playlist without an id.
        /// </summary>
        public Playlist()
        {
            Tracks = new PlaylistTrackCollection(this);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Identifies the playlist; Guid.Empty while it has none.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The name shown to the user.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name == value)
                {
                    return;
                }
                _name = value;
                PropertyChanged.Raise(this, new PropertyChangedEventArgs("Name"));
            }
        }

        /// <summary>
        /// The tracks in their order; the collection's Owner is this playlist.
        /// </summary>
        public PlaylistTrackCollection Tracks { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised after Name changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Methods

        /// <summary>
        /// Waits until no other thread holds the playlist, then holds it.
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
