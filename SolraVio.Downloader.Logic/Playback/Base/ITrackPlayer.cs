/*
 * Describes a track player as one contract that bindings can observe through
 * INotifyPropertyChanged. Commands such as Play, Pause, Seek, Stop, Cancel, Next and Previous sit
 * beside state properties for position, duration, volume and repeat mode. The player holds a
 * settable PlaylistIterator and CurrentTrack. Two events report playback errors and content info,
 * and ContentInfoFound may fire more than once during playback.
 */
using System;
using System.ComponentModel;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.Playback.Base
{
    /// <summary>
    /// Tracks playback
    /// </summary>
    public interface ITrackPlayer : INotifyPropertyChanged
    {
        #region Playback control

        bool IsInitialized { get; }

        bool IsInitialization { get; }

        void Play();

        void Pause();
        
        void Seek(TimeSpan position);

        void Stop();

        void Cancel();

        void Next();

        void Previous();

        void RestartCurrentTrack();

        #endregion

        #region Playback state

        bool IsPlayed { get; }

        bool IsFinished { get; }

        bool IsBuffering { get; }

        bool IsRepeatMode { get; set; }

        TimeSpan Position { get; }

        TimeSpan Duration { get; }

        TimeSpan Downloaded { get; }

        double Volume { get; set; }

        IPlaylistIterator PlaylistIterator { get; set; }

        /// <summary>
        /// The settable CurrentTrack is declared here and also on IPlaylistIterator.
        /// </summary>
        Track CurrentTrack { get; set; }

        #endregion
        
        /// <summary>
        /// Error during playback
        /// </summary>
        event GenericEventHandler<object, Exception> ErrorOccured;

        /// <summary>
        /// Content info found (can be called multiple times during whole playback process)
        /// </summary>
        event GenericEventHandler<object, System.Collections.Generic.IEnumerable<IContentInfo>> ContentInfoFound;
    }
}
