using System.Text.RegularExpressions;

namespace SolraVio.Downloader.AudioExtractor.Youtube.Parser
{
    /// <summary>
    /// Regexes over YouTube's answers.
    /// </summary>
    public static class YoutubeRegexes
    {
        /// <summary>
        /// The fields of one entry of the GData video feed; group 1 holds the value.
        /// </summary>
        public static class MainParse
        {
            /// <summary>
            /// The title: &lt;title type='text'&gt;TITLE&lt;/title&gt;.
            /// </summary>
            public static readonly Regex Title = new Regex("<title[^>]*>(.*?)</title>", RegexOptions.Singleline);

            /// <summary>
            /// The video id, from &lt;id&gt;http://gdata.youtube.com/feeds/api/videos/ID&lt;/id&gt;.
            /// </summary>
            public static readonly Regex Url = new Regex("<id>[^<]*/videos/([^<]+)</id>");

            /// <summary>
            /// The length in seconds: &lt;yt:duration seconds='245'/&gt;.
            /// </summary>
            public static readonly Regex Duration = new Regex("<yt:duration seconds=['\"](\\d+)['\"]");
        }
    }
}
