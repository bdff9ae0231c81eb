using System.ComponentModel;
using System.IO;

namespace SolraVio.Downloader.AudioExtractor
{
    /// <summary>
    /// Copies byte ranges of a remote source into a destination stream.
    /// </summary>
    public interface IChunksDownloader : INotifyPropertyChanged
    {
        /// <summary>
        /// The number of parallel downloads.
        /// </summary>
        int MaxTasks { get; }

        /// <summary>
        /// The share of the work done, from 0 to 1.
        /// </summary>
        double Progress { get; }

        /// <summary>
        /// Downloads the chunks of uri into destination.
        /// </summary>
        void Download(string uri, Chunk[] chunksMap, Stream destination);
    }
}
