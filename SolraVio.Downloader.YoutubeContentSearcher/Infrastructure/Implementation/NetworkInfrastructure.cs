/*
 * Makes web requests behind IHttpWebRequest. Create builds a framework HttpWebRequest for the
 * address and returns a private wrapper, so callers never touch System.Net request types directly.
 */
using System.Net;
using SolraVio.Downloader.Infrastructure.Abstract;

namespace SolraVio.Downloader.Infrastructure.Implementation
{
    /// <summary>
    /// Creates requests with WebRequest.Create.
    /// </summary>
    public class NetworkInfrastructure : INetworkInfrastructure
    {
        #region Methods

        public IHttpWebRequest Create(string url)
        {
            // The cast throws InvalidCastException when WebRequest.Create returns another request
            // type, as it does for a file: address.
            return new HttpWebRequestWrapper((HttpWebRequest)WebRequest.Create(url));
        }

        #endregion

        #region Nested types

        /// <summary>
        /// Hands each member on to the HttpWebRequest it wraps.
        /// </summary>
        private class HttpWebRequestWrapper : IHttpWebRequest
        {
            private readonly HttpWebRequest _request;

            public HttpWebRequestWrapper(HttpWebRequest request)
            {
                _request = request;
            }

            public int Timeout
            {
                get { return _request.Timeout; }
                set { _request.Timeout = value; }
            }

            public string UserAgent
            {
                get { return _request.UserAgent; }
                set { _request.UserAgent = value; }
            }

            /// <summary>
            /// Blocks until a response arrives or Timeout milliseconds pass; failures come back as
            /// WebException.
            /// </summary>
            public WebResponse GetResponse()
            {
                return _request.GetResponse();
            }
        }

        #endregion
    }
}
