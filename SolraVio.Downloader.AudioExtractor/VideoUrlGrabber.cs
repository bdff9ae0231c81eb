using SolraVio.Downloader.AudioExtractor.Youtube;
using WebContext = SolraVio.Miscellaneous.Tools.WebHelper.WebContext;

namespace SolraVio.Downloader.AudioExtractor
{
    /// <summary>
    /// Reads the MP4 link (video and audio) from the watch page's muxed stream map, the
    /// counterpart of AudioUrlGrabber.
    /// </summary>
    public class VideoUrlGrabber : YoutubeDirectLinkParser
    {
        public VideoUrlGrabber(WebContext webContext)
            : base(webContext)
        {
        }
    }
}
