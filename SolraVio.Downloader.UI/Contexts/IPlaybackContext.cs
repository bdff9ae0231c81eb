/*
 * Exposes the track player; disposing the context releases the player.
 */
using System;
using SolraVio.Downloader.Logic.Playback.Base;

namespace SolraVio.Downloader.UI.Contexts
{
    public interface IPlaybackContext : IDisposable
    {
        ITrackPlayer Player { get; }
    }
}
