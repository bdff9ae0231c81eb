/*
 * Builds a YouTube search URL from artist and track names, each escaped separately and joined by a
 * plus sign.
 */
using System;

namespace SolraVio.Downloader.Logic.Search.LastFm
{
    public class YoutubeSearchUrlFormatter
    {
        public string FormatUrl(string artistName, string trackName)
        {
            return String.Format("https://www.youtube.com/results?search_query={0}+{1}",
                                 Uri.EscapeDataString(artistName),
                                 Uri.EscapeDataString(trackName));
        }
    }
}
