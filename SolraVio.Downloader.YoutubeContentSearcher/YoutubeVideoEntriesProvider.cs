/*
 * Searches YouTube for a track by artist and title, pulls the embedded results JSON out of the
 * returned HTML, and turns video items into YoutubeVideoEntry objects. GetEntries stores the two
 * counts in fields, downloads the page through the infrastructure's network factory, and hands the
 * text to ParseSearchResultPage. That parser walks the result items in page order, builds entries
 * through the overridable ProcessSearchResult, lets ProcessVideoEntries adjust the whole list,
 * trims it to the requested size, and only then asks the parser for each kept entry's playback
 * link.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Downloader.Infrastructure.Abstract;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Downloader.PluginCommons;
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    /// <summary>
    /// Make a request to Youtube search and parses the response
    /// </summary>
    public class YoutubeVideoEntriesProvider : IYoutubeVideoEntriesProvider
    {
        private const string YoutubeSearchArguments = "&gl=US&hl=en&search_type=videos&suggested_categories=10&uni=3";
        private const string YoutubeBaseUrl = "https://www.youtube.com/results?search_query=";

        private readonly IInfrastructure _infrastructure;
        private readonly IYoutubeParser _youtubeParser;
        /// <summary>
        /// Both counts belong to the current GetEntries call and are read later by
        /// ParseSearchResultPage, so they must be assigned before parsing starts.
        /// </summary>
        protected int _resultEntriesCount;
        protected int _processingEntriesCount;

        public YoutubeVideoEntriesProvider(IInfrastructure infrastructure,
            IYoutubeParser youtubeParser)
        {
            _infrastructure = infrastructure;
            _youtubeParser = youtubeParser;
        }

        /// <param name="resultEntriesCount">Entries required by client in set</param>
        /// <param name="processingEntriesCount">Quantity of first entries in the searchResult which are parsed</param>
        public virtual YoutubeVideoEntry[] GetEntries(ITrack track,
            int resultEntriesCount, int processingEntriesCount)
        {
            _resultEntriesCount = resultEntriesCount;
            _processingEntriesCount = processingEntriesCount;

            // The whole results page is downloaded before any parsing begins.
            var results = GetSearchResults(track);

            return ParseSearchResultPage(track, results);
        }

        /// <summary>
        /// Subclasses may return null to drop an entry; the index still advances in the caller, so
        /// dropped entries count toward the processing limit.
        /// </summary>
        protected virtual YoutubeVideoEntry ProcessSearchResult(ITrack track, int searchResultIndex,
            string videoPageLink, string title, TimeSpan duration)
        {
            return new YoutubeVideoEntry {
                Url = videoPageLink,
                Title = title,
                Duration = duration,
                SearchResultIndex = searchResultIndex
            };
        }

        /// <summary>
        /// Runs on every gathered entry before trimming, so a subclass can reorder or filter the
        /// list that CutVideoEntriesList then cuts.
        /// </summary>
        protected virtual void ProcessVideoEntries(List<YoutubeVideoEntry> youtubeVideoEntries)
        {
        }

        private string GetSearchResults(ITrack track)
        {
            var requestUri = BuildRequestUrl(track);
            var request = _infrastructure.NetworkInfrastructure.Create(requestUri);

            string content = string.Empty;

            // The using blocks close the reader and the response even when reading throws.
            using (var response = request.GetResponse())
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    content = reader.ReadToEnd();
                }
            }

            return content;
        }

        private string BuildRequestUrl(ITrack track)
        {
            // Artist and track are escaped separately, so "A B" and "C" yield "A%20B - C" ahead of
            // the fixed arguments.
            return YoutubeBaseUrl + Uri.EscapeDataString(track.ArtistName) + " - "
                + Uri.EscapeDataString(track.TrackName) + YoutubeSearchArguments;
        }

        private YoutubeVideoEntry[] ParseSearchResultPage(ITrack track,
            string searchResultPageContent)
        {
            var videosEntries = new List<YoutubeVideoEntry>();

            // The lazy pattern captures the object after "itemSectionRenderer" up to the first
            // continuationItemRenderer that follows.
            var jsonString = Regex
                .Match(searchResultPageContent, "\"itemSectionRenderer\":({.*?})},{\"continuationItemRenderer")
                .Groups[1]
                .Value;
            dynamic jsonObj = JsonConvert.DeserializeObject<dynamic>(jsonString);
            // When the pattern finds nothing the captured group is empty, deserialization gives
            // null, and an empty array is returned.
            if (jsonObj == null)
            {
                return new YoutubeVideoEntry[0];
            }

            int searchResultIndex = 0;

            foreach (var entry in jsonObj["contents"])
            {
                var videoRenderer = entry["videoRenderer"];

                // Some entries could be nil because that could be google ad block
                if (videoRenderer == null)
                {
                    continue;
                }

                var title = videoRenderer?["title"]?["runs"]?[0]?["text"]?.ToString() ?? string.Empty;

                if ( videosEntries.All(x => x.Url != title) )
                {
                    var lengthString = videoRenderer?["lengthText"]?["simpleText"]?.ToString();
                    TimeSpan length;
                    // "3:45" parses to 3 minutes 45 seconds; when the text is missing or doesn't
                    // fit the pattern, the length stays at zero.
                    TimeSpan.TryParseExact(lengthString, "m\\:ss", System.Globalization.CultureInfo.InvariantCulture, out length);
                    var commandMetadata = videoRenderer?["navigationEndpoint"]?["commandMetadata"]?["webCommandMetadata"];
                    var videoPageLink = commandMetadata?["url"]?.ToString();

                    // Items without a page URL are skipped before the index is increased, so they
                    // don't count toward the limit.
                    if ( string.IsNullOrEmpty(videoPageLink))
                    {
                        continue;
                    }

                    var htmlDocument = new HtmlDocument();
                    htmlDocument.Load(new StringReader(title));
                    // Decoding twice turns a double-escaped entity such as "&amp;amp;" into "&".
                    title = HtmlEntity.DeEntitize(HtmlEntity.DeEntitize(title));
                    var youtubeVideoEntry = ProcessSearchResult(track, searchResultIndex, videoPageLink, title, length);
                    // The index counts every item handed to ProcessSearchResult, which gives
                    // SearchResultIndex positions 0, 1, 2 in the order processed.
                    searchResultIndex++;
                    if ( youtubeVideoEntry != null )
                    {
                        videosEntries.Add(youtubeVideoEntry);
                    }
                }

                // Stops once the configured number of items has been processed; a limit of zero or
                // below never matches, so every item is walked.
                if ( searchResultIndex == _processingEntriesCount )
                {
                    break;
                }
            }

            ProcessVideoEntries(videosEntries);

            var results = CutVideoEntriesList(videosEntries, _resultEntriesCount);
            foreach (var youtubeVideoEntry in results)
            {
                // Playback links are resolved only for entries that survive the cut, one parser
                // call each.
                SetPlaybackUrl(youtubeVideoEntry);
            }

            return results;
        }

        /// <summary>
        /// The parser reports the content type through an out parameter, and both values are copied
        /// onto the entry.
        /// </summary>
        private void SetPlaybackUrl(YoutubeVideoEntry youtubeVideoEntry)
        {
            DirectLinkContentType contentType;
            var playbackUrl = _youtubeParser.GetContentDirectLink(youtubeVideoEntry.Url,
                out contentType);
            youtubeVideoEntry.PlaybackUrl = playbackUrl;
            youtubeVideoEntry.PlaybackUrlContentType = contentType;
        }

        private YoutubeVideoEntry[] CutVideoEntriesList(List<YoutubeVideoEntry> youtubeVideoEntries,
                                                        int resultEntriesCount)
        {
            // With 7 gathered entries and 5 requested, the first 5 are returned; with 3 gathered,
            // all 3.
            int resultsCount = Math.Min(youtubeVideoEntries.Count, resultEntriesCount);
            YoutubeVideoEntry[] results = new YoutubeVideoEntry[resultsCount];
            for (int i = 0; i < resultsCount; i++)
            {
                results[i] = youtubeVideoEntries[i];
            }
            return results;
        }
    }
}
