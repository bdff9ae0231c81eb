using WebContext = SolraVio.Miscellaneous.Tools.WebHelper.WebContext;

namespace SolraVio.Downloader.AudioExtractor.Youtube
{
    /// <summary>
    /// Reads the MP4 link (video and audio) from the watch page, as YoutubeDirectLinkParser does.
    /// </summary>
    public class YoutubeParser : YoutubeDirectLinkParser
    {
        public YoutubeParser(WebContext webContext)
            : base(webContext)
        {
        }
    }
}
