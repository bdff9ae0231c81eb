using System;
using System.Collections.ObjectModel;

namespace SolraVio.Playback.Playlists
{
    /// <summary>
    /// Observable collection that knows the object holding it, so a listener can find the owner
    /// from the sender of CollectionChanged.
    /// </summary>
    public class OwnedCollection<T> : ObservableCollection<T>, IOwnedObject
    {
        #region Constructor

        /// <summary>
        /// Creates an empty collection held by the given owner.
        /// </summary>
        public OwnedCollection(Object owner)
        {
            Owner = owner;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The storage or playlist holding this collection.
        /// </summary>
        public Object Owner { get; private set; }

        #endregion
    }
}
