using System.ComponentModel;
using SolraVio.Downloader.Logic.Models;

namespace SolraVio.Downloader.Logic.Playback.Base
{
    /// <summary>
    /// Raises PropertyChanged so bindings on the navigation flags refresh when the current track
    /// moves.
    /// </summary>
    public interface IPlaylistIterator : INotifyPropertyChanged
    {
        /// <summary>
        /// if true next track exists in playlist
        /// </summary>
        bool HasNextTrack { get; }

        /// <summary>
        /// if true previous track exists in playlist
        /// </summary>
        bool HasPreviousTrack { get; }
        
        /// <summary>
        /// current track
        /// </summary>
        Track CurrentTrack { get; set; }

        /// <summary>
        /// if true current track last in playlist
        /// </summary>
        bool IsCurrentTrackLast { get; }

        /// <summary>
        /// Returns found next track.
        /// </summary>
        Track GetNextTrack();

        /// <summary>
        /// Returns found previous track.
        /// </summary>
        Track GetPreviousTrack();
    }
}
