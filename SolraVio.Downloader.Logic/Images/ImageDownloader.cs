/*
 * Downloads an image with HTTP GET, using a retry limit and separate timeouts for the response and
 * for reading the body, and hands the stream to ImageTools to decode.
 */
using System;
using System.IO;
using System.Net;

namespace SolraVio.Downloader.Logic.Images
{
    public class ImageDownloader
    {
        public const int MaxAttemptCount = 3;
        public const int DownloadResponseTimeout = 5000;
        public const int DownloadContentTimeout = 10000;

        private int _maxAttemptCount;
        private int _responseTimeout;
        private int _downloadContentTimeout;

        public ImageDownloader()
            : this(MaxAttemptCount, DownloadResponseTimeout, DownloadContentTimeout)
        {
        }

        public ImageDownloader(int maxAttemptsCount, int responseTimeout, int downloadContentTimeout)
        {
            _maxAttemptCount = maxAttemptsCount;
            _responseTimeout = responseTimeout;
            _downloadContentTimeout = downloadContentTimeout;
        }

        public IImage Download(string url)
        {
            int maxAttemptCount = _maxAttemptCount;
            IImage bitmap = null;

            // The loop ends on the first non-null image. Because of the post-decrement, with 3
            // attempts only a failure seen once the counter is 0 is rethrown; earlier failures
            // retry. If decoding keeps returning null, null is returned after the last attempt.
            while (bitmap == null && maxAttemptCount-- > 0)
            {
                try
                {
                    var request = (HttpWebRequest)HttpWebRequest.Create(url);
                    request.Method = "GET";
                    // These values are milliseconds, as HttpWebRequest expects: 5000 and 10000 by
                    // default.
                    request.Timeout = _responseTimeout;
                    request.ReadWriteTimeout = _downloadContentTimeout;

                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        var stream = response.GetResponseStream();
                        bitmap = ImageTools.Instance.CreateImageFromStream(stream);
                    }
                }
                catch (Exception)
                {
                    if (maxAttemptCount == 0)
                        throw;
                }
            }

            return bitmap;
        }
    }
}
