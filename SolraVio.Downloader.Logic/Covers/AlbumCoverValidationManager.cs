/*
 * Fills in missing album covers for a bound search result, with no more than a configured number
 * of background fetches running at once. ScheduleTasks picks albums that have no cover and are not
 * already in flight. It records each one in _currentAlbums and _activeDownloads and starts a task
 * for it. Each task finds cover URLs, querying Last.fm album.getinfo when the album has none
 * stored, downloads the image, shrinks it to DesiredSize and hands the result back to the GUI
 * thread. The completion step, on success or error, releases the slot and calls ScheduleTasks
 * again, so a finished fetch lets the next waiting album start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Specialized;
using SolraVio.Downloader.Logic.Images;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Threading;
using SharpJSON;

namespace SolraVio.Downloader.Logic.Covers
{
    public class AlbumCoverValidationManager : IAlbumCoverValidator
    {
        /// <summary>
        /// These share the image downloader's retry count and timeouts, so the description request
        /// and the image request retry and time out alike.
        /// </summary>
        public const int MaxAttemptCount = ImageDownloader.MaxAttemptCount;
        public const int DownloadResponseTimeout = ImageDownloader.DownloadResponseTimeout;
        public const int DownloadContentTimeout = ImageDownloader.DownloadContentTimeout;

        /// <summary>
        /// Preferred size keys, most wanted first; a key missing from the list gets index -1 and is
        /// skipped.
        /// </summary>
        private static readonly string[] NormalImageSizesOrder = new[] { "medium", "large", "extralarge", "mega", "small" };
        /// <summary>
        /// Order used for the large cover URL, preferring the biggest sizes: for an array holding
        /// small, large and mega, mega is chosen.
        /// </summary>
        private static readonly string[] LargImageSizesOrder = new[] { "extralarge", "mega", "large", "medium", "small" };

        private const string LastFmApiKey = "YOUR_LASTFM_API_KEY";
        private const string LastFmArgumentsTemplate = "method=album.getinfo&artist={0}&album={1}";
        private const string LastFmRequestTemplate = "http://ws.audioscrobbler.com/2.0/?{0}&api_key={1}&format=json";

        private SearchResult _searchResult;
        private IImage _defaultImage;
        private ImageDownloader _imageDownloader;

        private bool _isEnabled;
        /// <summary>
        /// The slot counter and the in-flight list change together on start and on completion; the
        /// list keeps ScheduleTasks from picking an album that is still being fetched.
        /// </summary>
        private int _activeDownloads;
        private int _maxSimultaneousDownloads;
        private List<Album> _currentAlbums;

        public AlbumCoverValidationManager(IImage defaultImage, int maxSimultaneousDownloads = 3)
        {
            if (defaultImage == null)
                throw new ArgumentNullException("defaultImage");

            if (maxSimultaneousDownloads <= 0)
                throw new ArgumentOutOfRangeException("maxSimultaneousDownloads");

            _defaultImage = defaultImage;
            _maxSimultaneousDownloads = maxSimultaneousDownloads;

            _currentAlbums = new List<Album>();
            _imageDownloader = new ImageDownloader();
        }

        public SearchResult SearchResult
        {
            get
            {
                return _searchResult;
            }
            // The handler moves from the old result to the new one, so a replaced result no longer
            // triggers scheduling; setting null stops new work, while running fetches still
            // finish.
            set
            {
                if (_searchResult == value)
                    return;

                if (_searchResult != null)
                {
                    _searchResult.Albums.CollectionChanged -= OnResultsCollectionChanged;
                }

                _searchResult = value;

                if (_searchResult != null)
                {
                    _searchResult.Albums.CollectionChanged += OnResultsCollectionChanged;
                }

                ScheduleTasks();
            }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            // Turning this off only stops new fetches from starting; fetches already running still
            // complete and update their albums.
            set
            {
                if (_isEnabled == value)
                    return;

                _isEnabled = value;

                if (_isEnabled)
                {
                    ScheduleTasks();
                }
            }
        }

        public ImageSize? DesiredSize { get; set; }

        /// <summary>
        /// Remove and Move schedule nothing, since they bring in no album that could need a cover.
        /// </summary>
        private void OnResultsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.Action == NotifyCollectionChangedAction.Add ||
                args.Action == NotifyCollectionChangedAction.Replace ||
                args.Action == NotifyCollectionChangedAction.Reset)
            {
                ScheduleTasks();
            }
        }

        private void ScheduleTasks()
        {
            if (_searchResult == null || !_isEnabled)
                return;

            // Free slots are filled one by one; with a limit of 3 and one fetch running, at most
            // two more albums start here. An album whose Cover is set, including to the default
            // image after a failure, is never picked again, so failed fetches are not retried.
            while (_activeDownloads < _maxSimultaneousDownloads)
            {
                var albumToValidate = _searchResult.Albums.FirstOrDefault(x => x.Cover == null && !_currentAlbums.Contains(x));
                if (albumToValidate == null)
                    break;

                // The album is registered before its task starts, so later passes of this loop
                // skip it.
                _currentAlbums.Add(albumToValidate);
                _activeDownloads++;

                StartAlbumCoverValidation(albumToValidate);
            }
        }

        private void StartAlbumCoverValidation(Album albumToValidate)
        {
            Task.Factory.StartNew(() => ValidateAlbumCover(albumToValidate));
        }

        /// <summary>
        /// Any exception from the URL lookup, the download or the resizing sends the album to the
        /// error path, which gives it the default image.
        /// </summary>
        private void ValidateAlbumCover(Album albumToValidate)
        {
            try
            {
                string coverUrl;
                string largeCoverUrl;
                var image = GetCover(albumToValidate, out coverUrl, out largeCoverUrl);

                ProcessCoverValidationSuccess(albumToValidate, image, coverUrl, largeCoverUrl);
            }
            catch (Exception)
            {
                ProcessCoverValidationError(albumToValidate);
            }
        }

        private void ProcessCoverValidationSuccess(Album album, IImage cover, string coverUrl,string largeCoverUrl)
        {
            // Album properties and the scheduling state are changed only on the GUI thread; from a
            // worker thread the same call is queued there and this invocation returns.
            if (Thread.CurrentThread != GuiThreadDispatcher.Instance.GuiThread)
            {
                GuiThreadDispatcher.Instance.RequestGuiThreadAction(() => ProcessCoverValidationSuccess(album,cover,coverUrl,largeCoverUrl));
                return;
            }

            try
            {
                album.Cover = cover;
                album.CoverUrl = coverUrl;
                album.LargeCoverUrl = largeCoverUrl;
            }
            finally
            {
                // The slot is released in finally, so a throwing property setter cannot leave the
                // counter stuck and block later fetches.
                _activeDownloads--;
                _currentAlbums.Remove(album);
                ScheduleTasks();
            }
        }

        private void ProcessCoverValidationError(Album album)
        {
            if (Thread.CurrentThread != GuiThreadDispatcher.Instance.GuiThread)
            {
                GuiThreadDispatcher.Instance.RequestGuiThreadAction(() => ProcessCoverValidationError(album));
                return;
            }

            try
            {
                // A non-null Cover takes the album out of the ScheduleTasks search for good.
                album.Cover = _defaultImage;
            }
            finally
            {
                _activeDownloads--;
                _currentAlbums.Remove(album);
                ScheduleTasks();
            }
        }

        private IImage GetCover(Album album, out string coverUrl,out string largeCoverUrl)
        {
            coverUrl = GetCoverUrl(album, out largeCoverUrl);

            var image = _imageDownloader.Download(coverUrl);

            return FitBitmapToDesiredSize(image);
        }

        private string GetCoverUrl(Album album,out string largeCoverUrl)
        {
            // Stored URLs are reused only when both are present; if either is missing, both are
            // looked up again from the album description.
            if (!string.IsNullOrEmpty(album.CoverUrl) && !string.IsNullOrEmpty(album.LargeCoverUrl))
            {
                largeCoverUrl = album.LargeCoverUrl;
                return album.CoverUrl;
            }

            var descreptionUrl = BuildXmlDescriptionUrl(album);

            var descriptionData = DownloadDescriptionData(descreptionUrl);

            return ExtractCoverUrl(descriptionData, out largeCoverUrl);
        }

        private string BuildXmlDescriptionUrl(Album album)
        {
            // Names are percent-encoded, so an artist "A B" becomes "A%20B" in the query.
            var arguments = string.Format(LastFmArgumentsTemplate, Uri.EscapeDataString(album.ArtistName),Uri.EscapeDataString(album.Name));
            return string.Format(LastFmRequestTemplate, arguments, LastFmApiKey);
        }

        private string DownloadDescriptionData(string url)
        {
            int maxAttemptCount = MaxAttemptCount;
            string description = null;

            // Because of the post-decrement, with 3 attempts the counter reads 2, 1 and 0 after
            // each check. Only a failure while it is 0 rethrows; earlier failures loop again, and
            // a successful read ends the loop.
            while (description == null && maxAttemptCount-- > 0)
            {
                try
                {
                    var request = (HttpWebRequest)HttpWebRequest.Create(url);
                    request.Method = "GET";
                    request.Timeout = DownloadResponseTimeout;
                    request.ReadWriteTimeout = DownloadContentTimeout;

                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        using (var streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            description = streamReader.ReadToEnd();
                        }
                    }
                }
                catch (Exception)
                {
                    if (maxAttemptCount == 0)
                        throw;
                }
            }

            return description;
        }

        private string ExtractCoverUrl(string descriptionJson,out string largeCoverUrl)
        {
            var imageDescriptions = GetImageDescriptions(descriptionJson);

            // Both URLs come from the same image array under different preference orders, so they
            // can be equal when only one size is listed.
            largeCoverUrl = GetBestFitCoverUrl(imageDescriptions, LargImageSizesOrder);

            return GetBestFitCoverUrl(imageDescriptions, NormalImageSizesOrder);
        }

        private JSONArray GetImageDescriptions(string descriptionJson)
        {
            var json = new JSONObject(descriptionJson);
            var albumJson = json.GetJSONObject("album");
            return albumJson.GetJSONArray("image");
        }

        private string GetBestFitCoverUrl(JSONArray imageDescriptions, string[] imageSizeOrder)
        {
            string coverUrl = null;
            // Starting past the last index lets any listed size win first; a later entry replaces
            // it only with a strictly better rank, so among duplicate sizes the first is kept.
            // With NormalImageSizesOrder and entries small, medium, large: small takes rank 4,
            // medium takes rank 0, and large (rank 1) is ignored, giving the medium URL. If no
            // size is recognized, the result is null.
            int currentImageSizeOrderIndex = imageSizeOrder.Length;

            for (int i = 0; i < imageDescriptions.Length; i++)
            {
                var entry = imageDescriptions.GetJSONObject(i);
                var size = entry.GetString("size");
                var currentSizeIndex = Array.IndexOf(imageSizeOrder, size);
                if (currentSizeIndex >= 0 && currentImageSizeOrderIndex > currentSizeIndex)
                {
                    coverUrl = entry.GetString("#text");
                    currentImageSizeOrderIndex = currentSizeIndex;
                }
            }

            return coverUrl;
        }

        private IImage FitBitmapToDesiredSize(IImage source)
        {
            // Width is capped first, then height, keeping the aspect ratio; images are never
            // enlarged.
            if (DesiredSize == null || source == null)
                return source;

            var size = DesiredSize.Value;
            var actualSize = source.Size;

            // With a desired size of 100x100, a 200x100 source becomes 100x50 here and passes the
            // height check unchanged.
            if (source.Width > size.Width)
            {
                actualSize = source.Size;

                actualSize.Width = size.Width;
                actualSize.Height = (int)(size.Width * (double)source.Height / source.Width);
            }

            // With a desired size of 100x100, a 100x300 source skips the width step and becomes
            // 33x100 here, the 33.3 truncated by the int cast.
            if (actualSize.Height > size.Height)
            {
                var newSize2 = actualSize;
                newSize2.Height = size.Height;
                newSize2.Width = (int)((size.Height / (double)actualSize.Height) * actualSize.Width);

                actualSize = newSize2;
            }

            // CreateThumbnail is called even when neither dimension changed.
            var destinationImage = ImageTools.Instance.CreateThumbnail(source, actualSize.Width, actualSize.Height);

            return destinationImage;
        }
    }
}
