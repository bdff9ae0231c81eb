using SolraVio.Miscellaneous.Tools;
using System;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    /// <summary>
    /// represents my Free client for Youtube GData API
    /// </summary>
    public class YoutubeApiRequester:IYoutubeApiRequester
    {
        /// <summary>
        /// The search text is placed in the query string, so it must be escaped first.
        /// </summary>
        private const string BaseUrl = "http://gdata.youtube.com/feeds/api/videos?q={0}";
        #region Implementation of IYoutubeApiRequester

        /// <summary>
        /// Get result from request
        /// </summary>
        /// <param name="request">source request</param>
        /// <returns></returns>
        public string GetSearchResult(string request)
        {
            // Escaping keeps spaces, the dash and symbols in artist or title from breaking the
            // query.
            var encodedRequest = Uri.EscapeDataString(request);
            return WebHelper.GetAllWebContentAsText(string.Format(BaseUrl, encodedRequest), new WebHelper.WebContext());
        }

        #endregion
    }
}
