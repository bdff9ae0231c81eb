/*
 * Fetches experiment parameters over HTTP as text and turns them into yes/no decisions. Each
 * parameter is read from <base>/<experiment>/<name>; GetParameterValue treats the body as a
 * probability and draws a random number against it, while GetRemoteValue returns the raw text. The
 * Async variants run the same work on a background task and pass the result to a callback.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace SolraVio.Downloader.UI.Tools
{
    public class RemoteRandomParameterProvider
    {
        private Random _random;
        private string _distributionBaseUri;
        private string _experimentName;

        public RemoteRandomParameterProvider(string distributionBaseUri, string experimentName)
        {
            if (string.IsNullOrEmpty(distributionBaseUri))
            {
                throw new ArgumentNullException("distributionBaseUri");
            }
            if (string.IsNullOrEmpty(experimentName))
            {
                throw new ArgumentNullException("experimentName");
            }
            _distributionBaseUri = distributionBaseUri;
            _experimentName = experimentName;

            _random = new Random();
        }

        /// <summary>
        /// Each call repeats the request and makes a new draw, so calls with the same name can
        /// return different results.
        /// </summary>
        public bool GetParameterValue(string name, bool defaultValue)
        {
            string value = GetRemoteValue(name);

            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            double randomBound;
            // The body must parse as an invariant-culture number in [0, 1]; NumberStyles.Float
            // allows whitespace around it, so "0.25\n" works, while "0,25", "1.5" or empty text
            // fall back to defaultValue.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out randomBound) || randomBound > 1 || randomBound < 0)
            {
                return defaultValue;
            }

            // Example: bound 0.25 returns true for about a quarter of calls; 0 never returns true
            // and 1 always does, since NextDouble is below 1.
            return _random.NextDouble() < randomBound;
        }

        /// <summary>
        /// The callback runs on a pool thread, not the caller's thread; any exception it throws is
        /// swallowed by CallActionSafely.
        /// </summary>
        public void GetParameterValueAsync(string name, bool defaultValue, Action<bool> obtained)
        {
            Task.Factory.StartNew(() =>
            {
                CallActionSafely(() => obtained(GetParameterValue(name, defaultValue)));
            });
        }

        public string GetRemoteValue(string parameterName)
        {
            string value = null;
            try
            {
                // Slashes and backslashes are trimmed from both ends of the base, so exactly one
                // slash joins it to the experiment name.
                HttpWebRequest request = WebRequest.Create(_distributionBaseUri.Trim(new[] { '/', '\\' }) + "/" + _experimentName + "/" + parameterName) as HttpWebRequest;
                // Both limits are in milliseconds, ten seconds each; on the synchronous path a
                // slow server can hold the caller that long.
                request.Timeout = 10000;
                request.ReadWriteTimeout = 10000;

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        value = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }

            // Null on any failure, including timeouts and error status codes, which GetResponse
            // reports as a WebException.
            return value;
        }

        public void GetRemoteValueAsync(string name, string defaultValue, Action<string> obtained)
        {
            Task.Factory.StartNew(() =>
            {
                // Only null is replaced by defaultValue; an empty body is passed on as an empty
                // string.
                CallActionSafely(() => obtained(GetRemoteValue(name) ?? defaultValue));
            });
        }

        private void CallActionSafely(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
