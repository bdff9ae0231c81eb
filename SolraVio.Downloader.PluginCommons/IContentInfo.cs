/*
 * Describes one found content item by provider key, rank, size and duration.
 */
using System;
using System.ComponentModel;

namespace SolraVio.Downloader.PluginCommons
{
  public interface IContentInfo : INotifyPropertyChanged {
    object ProviderId { get; }
    double Rank { get; }
    long Size { get; }
    TimeSpan Duration { get; }
  }
}
