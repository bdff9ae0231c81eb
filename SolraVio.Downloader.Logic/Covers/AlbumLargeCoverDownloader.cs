/*
 * Saves an album cover to a file on a background task, choosing between the cover already held and
 * a download from the large cover URL. The held cover is saved when it already reaches the desired
 * width and height, or when no large URL exists. Otherwise the large URL is downloaded, and the
 * held cover is used if that download throws. Save failures are swallowed, and the caller gets no
 * completion signal.
 */
using System.Threading.Tasks;
using SolraVio.Downloader.Logic.Images;
using SolraVio.Downloader.Logic.Models;

namespace SolraVio.Downloader.Logic.Covers
{
    public class AlbumLargeCoverDownloader : IAlbumCoverDownloader
    {
        private ImageDownloader _imageDownloader;
        private ImageSize _desiredSize;

        public AlbumLargeCoverDownloader(ImageSize desiredSize)
        {
            _desiredSize = desiredSize;
            _imageDownloader = new ImageDownloader();
        }

        public void DownloadAlbumCoverAsync(Album album, string path)
        {
            if (album.Cover != null)
            {
                var originalCoverSize = album.Cover.Size;
                if ((originalCoverSize.Width >= _desiredSize.Width && originalCoverSize.Height >= _desiredSize.Height) ||
                    string.IsNullOrEmpty(album.LargeCoverUrl))
                {
                    Task.Factory.StartNew(()=>SaveAlbumCover(album.Cover, path    ));
                    return;
                }
            }
            
            if (!string.IsNullOrEmpty(album.LargeCoverUrl))
            {
                Task.Factory.StartNew(()=>DownloadAlbumCover(album.LargeCoverUrl, path, album.Cover));   
            }
        }

        private void DownloadAlbumCover(string url, string targetPath, IImage smallCover)
        {
            IImage image;

            try
            {
                image = _imageDownloader.Download(url);
            }
            catch (System.Exception)
            {
                image = smallCover;
            }

            // This is null only when neither the download nor the held cover gave an image; then
            // no file is written.
            if (image != null)
            {
                SaveAlbumCover(image, targetPath);
            }
        }

        private void SaveAlbumCover(IImage cover, string targetPath)
        {
            try
            {
                ImageTools.Instance.SaveImageToFile(cover, targetPath);
            }
            catch (System.Exception)
            { }
        }
    }
}
