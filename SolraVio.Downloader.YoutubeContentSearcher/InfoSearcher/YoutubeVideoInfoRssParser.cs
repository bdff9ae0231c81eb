/*
 * Downloads the video info for one video id and returns its query-string style parameters as a
 * dictionary.
 */
using SolraVio.Miscellaneous.Tools;
using System.Collections.Generic;

namespace SolraVio.Downloader.YoutubeContentSearcher.InfoSearcher
{
    public class YoutubeVideoInfoRssParser
    {
        #region Constansts

        private const string UrlTemplate = "https://www.youtube.com/get_video_info?video_id={0}&eurl=https://youtube.googleapis.com/v/{0}&html5=1&c=TVHTML5&cver=6.20180913";

        #endregion

        #region Fields

        private readonly WebHelper.WebContext _webContext;

        #endregion

        #region Constructors

        public YoutubeVideoInfoRssParser(WebHelper.WebContext webContext = null)
        {
            _webContext = webContext;
        }

        #endregion

        #region Methods

        public Dictionary<string, string> GetRssParameters(string videoId)
        {
            // The id fills both {0} slots of the template, and a null web context is passed on to
            // WebHelper unchanged.
            var url = string.Format(UrlTemplate, videoId);
            var result = WebHelper.GetAllWebContentAsText(url, _webContext);
            return WebQueryParametersParser.GetParameters(result);
        }

        #endregion
    }
}
