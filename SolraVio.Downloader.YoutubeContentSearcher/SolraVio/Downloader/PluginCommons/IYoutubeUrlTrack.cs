/*
 * Track contract that adds a read-only YouTube video id.
 */
using System.ComponentModel;

namespace SolraVio.Downloader.PluginCommons
{
    public interface IYoutubeUrlTrack : ITrack, INotifyPropertyChanged
    {
        string VideoId { get; }
    }
}
