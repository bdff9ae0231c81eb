/*
 * Finds a video id by downloading the YouTube search results page for the artist and track and
 * trying each configured pattern over the markup in list order. The first pattern whose first
 * capture group is non-empty wins, and if none match, null is returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.Logic.Search.LastFm
{
    public class YoutubeSearchMarkupVideoIdExtractor : VideoIdExtractorBase
    {
        private YoutubeSearchUrlFormatter _urlFormatter;
        private readonly List<string> _videoIdRegexs;

        public YoutubeSearchMarkupVideoIdExtractor(YoutubeSearchUrlFormatter urlFormatter,
                                                   List<string> videoIdRegexs)
        {
            _urlFormatter = urlFormatter;
            _videoIdRegexs = videoIdRegexs;
        }

        public override string ExtractVideoId(string artistName, string trackName)
        {
            var searchUrl = _urlFormatter.FormatUrl(artistName, trackName);
            var googleResult = WebHelper.GetAllWebContentAsText(searchUrl, new WebHelper.WebContext());

            // Each pattern needs a capture group, because Groups[1] of a failed match is the empty
            // string and is filtered out.
            var foundDataByRegex = _videoIdRegexs
                .Select(regex => new { regex, matchedVideoId = Regex.Match(googleResult, regex).Groups[1].Value })
                .Where(c => c.matchedVideoId != string.Empty)
                .Select(c => c.matchedVideoId);
            var videoId = foundDataByRegex.FirstOrDefault();
            return videoId;
        }
    }
}
