// Stand-in for the MyDownloader library: makes the downloader for a download.
using SolraVio.Downloader.PluginCommons;

namespace MyDownloader.Core
{
    /// <summary>
    /// Makes the downloader for a download.
    /// </summary>
    public interface IDownloaderFactory
    {
        /// <summary>
        /// A new downloader for the download.
        /// </summary>
        IContentDownloader Create(Download download);
    }
}
