/*
 * Turns a search-feed response into video entries. The artist and track name are sent as one query
 * through IYoutubeApiRequester, each <entry> block is cut out with a regex, and title, URL and
 * duration are pulled from it with the YoutubeRegexes patterns. Entries with an empty URL or zero
 * duration are dropped, while a failed title, URL or duration match throws and ends the whole
 * call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using SolraVio.Downloader.AudioExtractor.Youtube.Parser;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    /// <summary>
    /// Class YoutubeApiVideoEntriesProvider.
    /// </summary>
    public class YoutubeApiVideoEntriesProvider : IYoutubeVideoEntriesProvider
    {
        private readonly IYoutubeApiRequester _requester;

        /// <summary>
        /// Initializes a new instance of the <see cref="YoutubeApiVideoEntriesProvider"/> class.
        /// </summary>
        /// <param name="requester">The requester.</param>
        public YoutubeApiVideoEntriesProvider(IYoutubeApiRequester requester)
        {
            _requester = requester;
        }

        #region Implementation of IYoutubeVideoEntriesProvider

        public YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            var entries = new List<YoutubeVideoEntry>();
            var request = track.ArtistName + " - " + track.TrackName;
            var searchResult = _requester.GetSearchResult(request);
            // The lazy, Singleline match makes each block, newlines included, stop at its own
            // closing tag; group 1 is the block's inner text.
            var match = Regex.Matches(searchResult, "<entry(.+?)</entry>", RegexOptions.Singleline);
            // An empty feed is reported with an exception rather than an empty array.
            if (match.Count == 0)
            {
                throw new Exception("YoutubeApiVideoEntriesProvider: no results found");
            }

            foreach (Match entry in match)
            {
                var party = GetVideoInfoFromEntry(entry.Groups[1].ToString());
                // A duration that doesn't parse comes back as TimeSpan.Zero, so this check drops
                // such entries.
                if (party.Title != null && !string.IsNullOrEmpty(party.Url) && party.Duration != TimeSpan.Zero)
                    entries.Add(party);
            }
            return entries.ToArray();
        } 

        #endregion

        private YoutubeVideoEntry GetVideoInfoFromEntry(string entryString)
        {
            var title = TitleFromStr(entryString, YoutubeRegexes.MainParse.Title);
            var url = UrlFromStr(entryString, YoutubeRegexes.MainParse.Url);
            var duration = DurationFromStr(entryString, YoutubeRegexes.MainParse.Duration);
            
            return new YoutubeVideoEntry { Title = title, Duration = duration, Url = url };
        }

        public string UrlFromStr(string source, Regex urlMatch)
        {
            var url = urlMatch.Match(source);
            if (url.Success)
            {
                var urlFirstPart = url.Groups[1].ToString();
                // Only the captured video id is kept and turned into a site-relative watch path,
                // which callers later prefix with a domain.
                return "/watch?v=" + urlFirstPart;
            }
            throw new Exception("UrlFromStr Parsing failed");
        }

        public string TitleFromStr(string source, Regex titleMatch)
        {
            var parsed = titleMatch.Match(source);
            if (parsed.Success)
            {
                return UnescapeTitle(parsed.Groups[1].ToString());
            }
            throw new Exception("TitleFromStr Parsing failed");
        }

        private static string UnescapeTitle(string title)
        {
            try
            {
                // Percent-decoding runs before '+' becomes a space, then HTML entities are
                // decoded; e.g. "Song+%26amp%3B+Live" becomes "Song &amp; Live" and then "Song &
                // Live".
                title = Uri.UnescapeDataString(title).Replace('+', ' ');
                return WebUtility.HtmlDecode(title);
            }
            catch (Exception)
            {
            }
            // A decoding failure yields an empty title, which still passes the null check in
            // GetEntries.
            return string.Empty;
        }

        public TimeSpan DurationFromStr(string source, Regex durationMatch)
        {
            var durationTime = durationMatch.Match(source);
            if (durationTime.Success)
            {
                return GetDurationFromTimeSpanString(durationTime.Groups[1].Value);
            }
            throw new Exception("DurationFromStr Parsing failed");
        }

        private TimeSpan GetDurationFromTimeSpanString(string duration)
        {
            try
            {
                // The captured value is a whole number of seconds, e.g. "245" gives 4:05; anything
                // else falls through to TimeSpan.Zero.
                return TimeSpan.FromSeconds(int.Parse(duration));
            }
            catch (Exception)
            {
            }
            return TimeSpan.Zero;
        }

    }
}
