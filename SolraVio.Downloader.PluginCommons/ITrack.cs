/*
 * Describes a track found by a search: its names, duration, nullable album year and cover URL,
 * with change notification through INotifyPropertyChanged.
 */
using System;
using System.ComponentModel;

namespace SolraVio.Downloader.PluginCommons
{
  public interface ITrack : INotifyPropertyChanged
  {
    string TrackName { get; }
    TimeSpan Duration { get; }
    string ArtistName { get; }
    string AlbumName { get; }

    int? AlbumYear { get; }

    string CoverUrl { get; }

    bool IsArtistNameNecessary();
  }
}
