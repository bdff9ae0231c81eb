/*
 * Contract for parsing a video page URL into a YoutubeVideoPageInfo.
 */
using SolraVio.Downloader.YoutubeContentSearcher.YoutubeVideoPage;

namespace SolraVio.Downloader.YoutubeContentSearcher.YoutubeVideoPage
{
    public interface IYoutubeVideoPageParser
    {
        YoutubeVideoPageInfo Parse(string videoPageUrl);
    }
}
