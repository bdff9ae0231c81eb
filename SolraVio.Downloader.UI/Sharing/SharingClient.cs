/*
 * Fetches a shareable link for a track from a web service in the background and publishes it on
 * the thread that created the client. UpdateSharingLink stores an optional video id and runs
 * UpdateSharingLinkSync on a task. When no id was given, ObtainLink starts a YouTube content
 * search and blocks on videoIdExist until a searcher handler records an id or sets
 * errorGettingLink. The track details and id then go out as a GET request, and the response body
 * becomes SharingLink. Results and failures are posted to the captured dispatcher, which raises
 * the events there.
 */
namespace SolraVio.Downloader.UI.Sharing
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using SolraVio.Downloader.Logic.Models;
    using SolraVio.Downloader.YoutubeContentSearcher;

    // ReSharper disable SuggestVarOrType_BuiltInTypes
    public class SharingClient : INotifyPropertyChanged
    {
        /// <summary>
        /// BuildGeneratorLink fills these placeholders: {0} is the trimmed service address, and the
        /// rest are escaped track, album, duration, video id and cover values.
        /// </summary>
        private const string GeneratorUrlTemplate = "{0}/get_url.php?artist_name={1}&track_name={2}&album_name={3}&album_year={4}&duration={5}&video_id={6}&cover_url={7}";
        /// <summary>
        /// Milliseconds allowed for GetResponse; ResponseDataTimeout limits reads from the response
        /// stream.
        /// </summary>
        private const int ResponseTimeout = 10000;
        private const int ResponseDataTimeout = 15000;

        private readonly string serviceUrl;

        private string sharingLink;

        /// <summary>
        /// Dispatcher of the thread that ran the constructor; ProcessSuccess and ProcessError post
        /// their work to it.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher mainDispatcher;
        private YoutubeContentSearcher youtubeContentSearcher;
        /// <summary>
        /// Either supplied by UpdateSharingLink or filled in by OnYoutubeContentSearcherCompleted,
        /// and read by ObtainLink after the wait.
        /// </summary>
        private string videoId;

        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne in ObtainLink and the handle returns to
        /// unsignalled for the next search.
        /// </summary>
        private readonly EventWaitHandle videoIdExist;

        /// <summary>
        /// Sent as cover_url when the album has no large cover address.
        /// </summary>
        private string DefaultAlbumCoverUrl = "http://www.musicshare.example/share/defaultAlbumCoverImage.png";

        public SharingClient(string serviceUrl)
        {
            if (string.IsNullOrEmpty(serviceUrl))
            {
                throw new ArgumentNullException("serviceUrl");
            }

            // Trailing slashes are removed so that appending "/get_url.php" leaves a single
            // separator.
            this.serviceUrl = serviceUrl.TrimEnd('/');

            // CurrentDispatcher belongs to the calling thread, so the client must be created on
            // the UI thread for its events to arrive there.
            this.mainDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            this.videoIdExist = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        /// <summary>
        /// Returns at once, and the result arrives later through the SharingLink events or
        /// ErrorOccurred. Passing a video id skips the YouTube search.
        /// </summary>
        public void UpdateSharingLink(Track track, string videoId = null)
        {
            this.videoId = videoId;

            Task.Factory.StartNew(() => this.UpdateSharingLinkSync(track));
        }

        public string SharingLink
        {
            get { return this.sharingLink; }

            private set
            {
                // PropertyChanged fires only when the text differs, while PropertyUpdated fires on
                // every assignment, including a repeat of the same link.
                if (this.sharingLink != value)
                {
                    this.sharingLink = value;
                    this.NotifyPropertyChanged("SharingLink");
                }

                this.NotifyPropertyUpdated("SharingLink");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event PropertyChangedEventHandler PropertyUpdated;

        public event ErrorEventHandler ErrorOccurred;

        /// <summary>
        /// Written by the searcher handlers and checked by ObtainLink once the wait ends; it is
        /// cleared at the start of each update.
        /// </summary>
        private bool errorGettingLink = false;
        
        private void UpdateSharingLinkSync(Track track)
        {
            try
            {
                this.errorGettingLink = false;

                var link = this.ObtainLink(track);

                // The assignment is deferred to the dispatcher thread, so the property events are
                // raised there.
                this.ProcessSuccess(() => this.SharingLink = link);
            }
            catch (Exception e)
            {
                this.ProcessError(e);
            }
        }

        private string ObtainLink(Track track)
        {
            // Without an id from the caller, a new searcher is created on each call; its handlers
            // unsubscribe themselves and then signal the wait.
            if (string.IsNullOrEmpty(this.videoId))
            {
                var context = YoutubeContentSearchContext.CreateDefault(new ContextSearchSettings());

                this.youtubeContentSearcher = new YoutubeContentSearcher(context);
                this.youtubeContentSearcher.Completed += this.OnYoutubeContentSearcherCompleted;
                this.youtubeContentSearcher.ErrorOccured += this.OnYoutubeContentSearcherErrorOccured;
                this.youtubeContentSearcher.Cancelled += this.OnYoutubeContentSearcherCancelled;
                this.youtubeContentSearcher.Start(track.NativeTrack);

                // Blocks the task thread until DeattachFromYoutubeContentSearcher calls Set after
                // a completed, failed or cancelled search.
                this.videoIdExist.WaitOne();
            }

            // This covers an empty search result, a search error or a cancellation; the exception
            // is caught in UpdateSharingLinkSync and handed to ProcessError.
            if (this.errorGettingLink)
            {
                throw new Exception("Error occured, while getting link...");
            }

            var generatorLink = this.BuildGeneratorLink(track.NativeTrack, this.videoId, track.Album.LargeCoverUrl);

            return this.ProcessRequest(generatorLink);
        }

        private string BuildGeneratorLink(SolraVio.Downloader.PluginCommons.ITrack track, string videoId, string albumCoverUrl)
        {
            // With these defaults every query parameter stays present: a missing year is sent as
            // "0" and a missing album name as an empty value.
            string albumYear = "0";
            string albumName = string.Empty;
            if (track.AlbumYear != null)
            {
                albumYear = track.AlbumYear.ToString();
            }
            if (!string.IsNullOrEmpty(track.AlbumName))
            {
                albumName = track.AlbumName;
            }
            string coverAlbumUrl = this.DefaultAlbumCoverUrl;
            if (!string.IsNullOrEmpty(albumCoverUrl))
            {
                coverAlbumUrl = albumCoverUrl;
            }

            // Each value is escaped, so spaces or "&" in names cannot split parameters; a track
            // lasting 3:35 is sent as duration=215.
            string link = string.Format(GeneratorUrlTemplate,
                this.serviceUrl,
                Uri.EscapeDataString(track.ArtistName),
                Uri.EscapeDataString(track.TrackName),
                Uri.EscapeDataString(albumName),
                Uri.EscapeDataString(albumYear),
                Uri.EscapeDataString(track.Duration.TotalSeconds.ToString()),
                Uri.EscapeDataString(videoId),
                Uri.EscapeDataString(coverAlbumUrl));

            return link;
        }

        /// <summary>
        /// Unsubscribing happens first, and Set comes last, after videoId or the error flag has
        /// been written, so ObtainLink sees those values when it wakes.
        /// </summary>
        private void DeattachFromYoutubeContentSearcher()
        {
            this.youtubeContentSearcher.Completed -= this.OnYoutubeContentSearcherCompleted;
            this.youtubeContentSearcher.ErrorOccured -= this.OnYoutubeContentSearcherErrorOccured;
            this.youtubeContentSearcher.Cancelled -= this.OnYoutubeContentSearcherCancelled;
            this.videoIdExist.Set();
        }

        private void OnYoutubeContentSearcherCompleted(SolraVio.Downloader.PluginCommons.IContentSearcher contentSearcher, SolraVio.Downloader.PluginCommons.ITrack track, System.Collections.Generic.IEnumerable<SolraVio.Downloader.PluginCommons.IContentInfo> contentInfos)
        {
            // Only the first content info is used, and only when it is YouTube content with at
            // least one entry.
            var contentInfo = contentInfos.FirstOrDefault() as YoutubeContentInfo;
            if (contentInfo == null || contentInfo.YoutubeEntries == null || !contentInfo.YoutubeEntries.Any())
            {
                this.errorGettingLink = true;
            }
            else
            {
                // Removes the "/watch?v=" part of the first entry's Url, so "/watch?v=abc123"
                // becomes "abc123".
                this.videoId = contentInfo.YoutubeEntries[0].Url.Replace("/watch?v=", string.Empty);
            }

            this.DeattachFromYoutubeContentSearcher();
        }

        private void OnYoutubeContentSearcherErrorOccured(SolraVio.Downloader.PluginCommons.IContentSearcher contentSearcher, Exception exception, SolraVio.Downloader.PluginCommons.ITrack track)
        {
            this.errorGettingLink = true;
            // Reports the searcher's own exception; ObtainLink then throws its generic exception
            // once it is released.
            this.ProcessError(exception);

            this.DeattachFromYoutubeContentSearcher();
        }

        private void OnYoutubeContentSearcherCancelled(object sender, EventArgs e)
        {
            this.errorGettingLink = true;

            this.DeattachFromYoutubeContentSearcher();
        }

        /// <summary>
        /// Returns the whole response body as text; a timeout or an HTTP error status throws a
        /// WebException, which reaches ProcessError.
        /// </summary>
        private string ProcessRequest(string url)
        {
            var httpRequest = WebRequest.Create(url) as HttpWebRequest;

            httpRequest.Method = "GET";
            httpRequest.Timeout = ResponseTimeout;
            httpRequest.ReadWriteTimeout = ResponseDataTimeout;

            string response;
            using (var httpResponse = httpRequest.GetResponse() as HttpWebResponse)
            {
                using (var reader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                }
            }

            return response;
        }

        private void ProcessSuccess(Action action)
        {
            // Off the UI thread, the method posts itself to the captured dispatcher and returns,
            // so the action runs only on that thread.
            if (Thread.CurrentThread != this.mainDispatcher.Thread)
            {
                this.mainDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => this.ProcessSuccess(action)));
                return;
            }

            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }

        private void ProcessError(Exception exception)
        {
            if (Thread.CurrentThread != this.mainDispatcher.Thread)
            {
                this.mainDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => this.ProcessError(exception)));
                return;
            }

            try
            {
                this.NotifyErrorOccurred(exception);
            }
            catch (Exception)
            {
            }
        }

        private void NotifyPropertyUpdated(string propertyName)
        {
            // The delegate is copied first, so the call does not hit null if the last handler
            // unsubscribes between the check and the call.
            var handler = this.PropertyUpdated;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void NotifyErrorOccurred(Exception exception)
        {
            var handler = this.ErrorOccurred;
            if (handler != null)
            {
                handler(this, new ErrorEventArgs(exception));
            }
        }
    }
}
