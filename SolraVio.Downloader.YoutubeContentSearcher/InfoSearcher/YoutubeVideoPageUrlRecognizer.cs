/*
 * Extracts a YouTube video id from text containing a youtu.be, watch, watch_popup, v, e or embed
 * link.
 */
using System.Text.RegularExpressions;

namespace SolraVio.Downloader.YoutubeContentSearcher.InfoSearcher
{
    public static class YoutubeVideoPageUrlRecognizer
    {
        #region Fields

        public static readonly Regex SingleVideo = new Regex(@"(?:https?://)?(?:youtu\.be/|(?:\w+\.)?(?:youtube\.com/(?:watch|watch_popup)?\?(?:.+&)?v=|youtube\.com/(?:v|e|embed)/))([A-Za-z0-9_-]+)");

        #endregion

        #region Methods

        public static string Recognize(string searchQuery)
        {
            if (string.IsNullOrEmpty(searchQuery))
            {
                return null;
            }

            // The pattern is not anchored, so a link anywhere in the query counts; for example,
            // "see youtu.be/ab_C-1 now" yields "ab_C-1". Null, empty or unmatched input gives
            // null.
            var match = SingleVideo.Match(searchQuery);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            return null;
        }

        #endregion
    }
}
