/*
 * Supplies a token fetched from a remote key server, and all callers share one lazily created
 * instance. GetKey holds a lock and, when no key is cached or the caller asks for revalidation,
 * fetches a new one through ValidateKey. It then spaces out handouts to roughly 600 ms apart by
 * sleeping. ValidateKey pulls the token out of the response with a regular expression. If the
 * pattern doesn't match, the whole response text becomes the key, and an empty response leaves the
 * previous key unchanged.
 */
using System;
using System.Net;
using System.Net.Cache;
using System.Text.RegularExpressions;
using System.Threading;
using SolraVio.Miscellaneous.Tools;
using System.Diagnostics;

namespace SolraVio.Downloader.ContentSearch
{
    public class MzKeyProvider
    {
        private const string KeyServerUrl = @"http://muzebra.com/service/playerparams/";
        private const string ResponseParseRegex = @"""token""\s*:\s*""([a-h0-9]+)""";
        private const string AcceptHeader = @"application/json, text/javascript, */*; q=0.01";

        private const int RequestTimout = 8000;
        private static readonly TimeSpan KeyTimeout = TimeSpan.FromMilliseconds(600);

        private object _thisLock = new object();
        private string _key;
        private DateTime _lastAccess = DateTime.MinValue;
        private string _userAgent = UserAgents.GetRandomUserAgents();

        #region Singleton

        /// <summary>
        /// The nested class's static field is initialized when that class is first touched, so the
        /// single instance is built on the first read of Instance, and the runtime builds it once.
        /// </summary>
        class SingletonContainer
        {
            public static MzKeyProvider _instance = new MzKeyProvider();
        }

        private MzKeyProvider()
        {
        }

        public static MzKeyProvider Instance
        {
            get
            {
                return SingletonContainer._instance;
            }
        }

        #endregion

        public string GetKey(bool revalidateKey = false)
        {
            lock (_thisLock)
            {
                if (string.IsNullOrEmpty(_key) || revalidateKey)
                {
                    ValidateKey();
                }

                if (_lastAccess > DateTime.MinValue)
                {
                    var lastTime = DateTime.Now;
                    // Elapsed time minus the 600 ms timeout, in milliseconds. If the last handout
                    // was 200 ms ago, delta is −400 and the thread sleeps 400 ms. If it was 550 ms
                    // ago, delta is −50, which is within the 100 ms tolerance, so there is no
                    // sleep.
                    var delta = (long)(lastTime - _lastAccess - KeyTimeout).TotalMilliseconds;
                    if (delta < -100)
                    {
                        Thread.Sleep((int)-delta);
                    }

                    Trace.WriteLine(delta);
                }

                _lastAccess = DateTime.Now;

                return _key;
            }
        }

        void ValidateKey()
        {
            var webContext = new WebHelper.WebContext
                              {
                                  Method = "POST", // can not reed response if it is not
                                  UserAgent = _userAgent,
                                  Accept = AcceptHeader,
                                  AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                                  CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.BypassCache),
                                  ContentLength = 0,
                                  KeepAlive = true,
                                  Referer = "http://muzebra.com/",
                                  ReadWriteTimeout = RequestTimout,
                                  ResponseTimeout = RequestTimout,
                                  AttemptionsCount = 3
                              };

            var result = WebHelper.GetAllWebContentAsText(KeyServerUrl, webContext);
            // An empty reply returns early and keeps whatever key was cached, so GetKey can still
            // return null or empty if no fetch has ever succeeded.
            if (string.IsNullOrEmpty(result))
            {
                return;
            }

            Match m = Regex.Match(result, ResponseParseRegex);
            if (m.Success)
            {
                result = m.Groups[1].Value;
            }

            _key = result;
        }
    }
}
