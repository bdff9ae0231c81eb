using System.Collections.ObjectModel;
using SolraVio.Downloader.Logic.Models;

namespace SolraVio.Downloader.Logic.Playback.Base
{
    /// <summary>
    /// Persisted order of tracks drives what plays next.
    /// </summary>
    public interface IPlaylist
    {
        /// <summary>
        /// All tracks in playlist. Can be bound to GUI.
        /// </summary>
        ObservableCollection<Track> Tracks { get; }
    }
}
