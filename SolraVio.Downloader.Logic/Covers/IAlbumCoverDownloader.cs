using SolraVio.Downloader.Logic.Models;

namespace SolraVio.Downloader.Logic.Covers
{
    /// <summary>
    /// Downloads preview covers for albums
    /// </summary>
    public interface IAlbumCoverDownloader
    {
        /// <summary>
        /// Named Async, so callers should not expect the cover to exist on return.
        /// </summary>
        void DownloadAlbumCoverAsync(Album album, string path);
    }
}
