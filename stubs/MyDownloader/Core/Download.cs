// Stand-in for the MyDownloader library: one download the manager queues and runs.
using SolraVio.Downloader.PluginCommons;

namespace MyDownloader.Core
{
    /// <summary>
    /// What to download (Info, Track), where to (TargetPath), and the downloader the manager made for it.
    /// </summary>
    public class Download
    {
        #region Properties

        /// <summary>
        /// The content source to download.
        /// </summary>
        public IContentInfo Info { get; set; }

        /// <summary>
        /// The track the content belongs to.
        /// </summary>
        public ITrack Track { get; set; }

        /// <summary>
        /// The file to write; a downloader may change it to the name it really wrote.
        /// </summary>
        public string TargetPath { get; set; }

        /// <summary>
        /// The downloader made by the manager's factory when the download is added.
        /// </summary>
        public IContentDownloader Downloader { get; internal set; }

        #endregion
    }
}
