using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading;

namespace SolraVio.Miscellaneous.Tools
{
    /// <summary>
    /// Makes HTTP requests (through WebRequest.Create) with the settings of a WebContext: headers,
    /// byte range, timeouts, a number of attempts and a cancellation token.
    /// </summary>
    public static class WebHelper
    {
        #region Nested types

        /// <summary>
        /// The settings of one request. A null context means all defaults.
        /// </summary>
        public class WebContext
        {
            /// <summary>
            /// Creates the default settings: GET, one attempt, no range.
            /// </summary>
            public WebContext()
            {
                Method = "GET";
                ContentLength = -1;
                KeepAlive = true;
                ReadWriteTimeout = 300000;
                ResponseTimeout = 100000;
                AttemptionsCount = 1;
            }

            /// <summary>The HTTP method.</summary>
            public string Method { get; set; }

            /// <summary>The User-Agent header, or null for none.</summary>
            public string UserAgent { get; set; }

            /// <summary>The Accept header, or null for none.</summary>
            public string Accept { get; set; }

            /// <summary>The decompression the response may use.</summary>
            public DecompressionMethods AutomaticDecompression { get; set; }

            /// <summary>The cache policy, or null for the default one.</summary>
            public HttpRequestCachePolicy CachePolicy { get; set; }

            /// <summary>The Content-Length of an empty request body; negative leaves it unset.</summary>
            public long ContentLength { get; set; }

            /// <summary>Whether the connection is kept alive.</summary>
            public bool KeepAlive { get; set; }

            /// <summary>The Referer header, or null for none.</summary>
            public string Referer { get; set; }

            /// <summary>Milliseconds one read of the response may take.</summary>
            public int ReadWriteTimeout { get; set; }

            /// <summary>Milliseconds to wait for the response.</summary>
            public int ResponseTimeout { get; set; }

            /// <summary>How many times a failed request is made in all.</summary>
            public int AttemptionsCount { get; set; }

            /// <summary>Ends the request with an OperationCanceledException.</summary>
            public CancellationToken Cancellation { get; set; }

            /// <summary>The first byte asked for, or null for the whole content.</summary>
            public long? RangeFrom { get; set; }

            /// <summary>The last byte asked for (inclusive), or null for the end of the content.</summary>
            public long? RangeTo { get; set; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the whole response as text, in the charset the server names (UTF-8 otherwise).
        /// </summary>
        public static string GetAllWebContentAsText(string url, WebContext context = null)
        {
            context = context ?? new WebContext();
            return WithAttempts(context, () =>
            {
                using (var response = (HttpWebResponse)Send(url, context, context.RangeFrom))
                using (var stream = response.GetResponseStream())
                using (context.Cancellation.Register(response.Close))
                {
                    var encoding = Encoding.UTF8;
                    try
                    {
                        if (!string.IsNullOrEmpty(response.CharacterSet))
                        {
                            encoding = Encoding.GetEncoding(response.CharacterSet);
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                    using (var reader = new StreamReader(stream, encoding))
                    {
                        var text = reader.ReadToEnd();
                        context.Cancellation.ThrowIfCancellationRequested();
                        return text;
                    }
                }
            });
        }

        /// <summary>
        /// Makes the request and returns the response; the caller closes it.
        /// </summary>
        public static WebResponse GetWebResponse(string url, WebContext context)
        {
            context = context ?? new WebContext();
            return WithAttempts(context, () => Send(url, context, context.RangeFrom));
        }

        /// <summary>
        /// Reads at most count bytes of the content (of its range, when the context has one) into
        /// the buffer at offset, calling progress with the number of bytes of each read. A failed
        /// attempt is followed by one that goes on from the bytes already received. Returns the
        /// number of bytes read.
        /// </summary>
        public static int GetWebContentAsBytes(string url, byte[] buffer, int offset, int count, WebContext context, Action<long> progress)
        {
            context = context ?? new WebContext();
            var done = 0;
            return WithAttempts(context, () =>
            {
                long? from = context.RangeFrom;
                if (done > 0)
                {
                    from = (context.RangeFrom ?? 0) + done;
                }
                using (var response = Send(url, context, from))
                using (var stream = response.GetResponseStream())
                using (context.Cancellation.Register(response.Close))
                {
                    while (done < count)
                    {
                        var read = stream.Read(buffer, offset + done, count - done);
                        context.Cancellation.ThrowIfCancellationRequested();
                        if (read <= 0)
                        {
                            break;
                        }
                        done += read;
                        if (progress != null)
                        {
                            progress(read);
                        }
                    }
                    return done;
                }
            });
        }

        private static T WithAttempts<T>(WebContext context, Func<T> action)
        {
            var attempt = 1;
            while (true)
            {
                context.Cancellation.ThrowIfCancellationRequested();
                try
                {
                    return action();
                }
                catch (Exception ex) when ((ex is WebException || ex is IOException) && !context.Cancellation.IsCancellationRequested
                                           && attempt < context.AttemptionsCount)
                {
                    attempt++;
                }
                catch (Exception) when (context.Cancellation.IsCancellationRequested)
                {
                    throw new OperationCanceledException(context.Cancellation);
                }
            }
        }

        private static WebResponse Send(string url, WebContext context, long? from)
        {
            var request = WebRequest.Create(url);
            request.Method = context.Method;
            request.Timeout = context.ResponseTimeout;
            if (context.CachePolicy != null)
            {
                request.CachePolicy = context.CachePolicy;
            }
            if (context.ContentLength >= 0)
            {
                request.ContentLength = context.ContentLength;
            }
            var http = request as HttpWebRequest;
            if (http != null)
            {
                http.ReadWriteTimeout = context.ReadWriteTimeout;
                http.KeepAlive = context.KeepAlive;
                http.AutomaticDecompression = context.AutomaticDecompression;
                http.UserAgent = context.UserAgent;
                http.Referer = context.Referer;
                if (context.Accept != null)
                {
                    http.Accept = context.Accept;
                }
                if (from.HasValue && context.RangeTo.HasValue)
                {
                    http.AddRange(from.Value, context.RangeTo.Value);
                }
                else if (from.HasValue)
                {
                    http.AddRange(from.Value);
                }
            }
            using (context.Cancellation.Register(request.Abort))
            {
                return request.GetResponse();
            }
        }

        #endregion
    }
}
