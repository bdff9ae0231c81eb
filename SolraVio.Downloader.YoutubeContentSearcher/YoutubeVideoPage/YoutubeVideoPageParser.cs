using System;
using System.Linq;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.YoutubeContentSearcher.YoutubeVideoPage
{
    /// <summary>
    /// content of youtube's video page
    /// </summary>
    public class YoutubeVideoPageInfo
    {
        /// <summary>
        /// gets or sets value which defines if content is for sale
        /// </summary>
        
        public bool CanBuyContent { get; set; }
    }

    /// <summary>
    /// parser of youtube's video page
    /// </summary>
    public class YoutubeVideoPageParser : IYoutubeVideoPageParser
    {
        /// <summary>
        /// Presence of this exact markup is the only sign of a for-sale track; any change in the
        /// page's markup makes every result read as not for sale.
        /// </summary>
        private const string TagWithClickToBuy = "<div id=\"watch-description-content\" class=\"click-to-buy\">";

        public YoutubeVideoPageInfo Parse(string videoPageUrl)
        {
            var result = new YoutubeVideoPageInfo();
            var page = WebHelper.GetAllWebContentAsText(videoPageUrl);
            result.CanBuyContent = page.Contains(TagWithClickToBuy);
            return result;
        }
    }
}
