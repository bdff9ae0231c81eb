using System.Net;

namespace SolraVio.Downloader.Infrastructure.Abstract
{
    /// <summary>
    /// One web request.
    /// </summary>
    public interface IHttpWebRequest
    {
        #region Properties

        /// <summary>
        /// Milliseconds to wait for the response.
        /// </summary>
        int Timeout { get; set; }

        /// <summary>
        /// The User-Agent header.
        /// </summary>
        string UserAgent { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Sends the request and returns the response; the caller closes it.
        /// </summary>
        WebResponse GetResponse();

        #endregion
    }
}
