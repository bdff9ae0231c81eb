/*
 * Reorders the entries of a wrapped provider by how well they match a track. The track's artist
 * and name are normalized once per call, then each entry gets a title similarity, a duration
 * difference, a trusted-word flag and its original position, and entries failing the title or
 * duration limit are split off. Both groups are sorted with YoutubeVideoEntryComparer, the best
 * suitable entries fetch their video page to learn whether content can be bought, and the suitable
 * group is returned ahead of the others. _excludes and _originalTitleLowerProcessed hold per-call
 * state, so ProcessOriginalTrack must run before FillSortingMetrics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Downloader.YoutubeContentSearcher.Tools;
using SolraVio.Downloader.YoutubeContentSearcher.YoutubeSorted;
using SolraVio.Downloader.YoutubeContentSearcher.YoutubeVideoPage;
using SimMetricsApi = SimMetrics.Net.API;
using SimMetricsMetricUtilities = SimMetrics.Net.Metric;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    public class YoutubeApiSortedVideoEntriesProvider : IYoutubeVideoEntriesProvider
    {
        /// <summary>
        /// The Levenstein metric gives the title similarity score, which the comparer reads as 0.0
        /// (different) to 1.0 (same).
        /// </summary>
        private SimMetricsApi.AbstractStringMetric _levenstein = new SimMetricsMetricUtilities.Levenstein();

        private const string YoutubeDomain = "http://youtube.com";
        private const string YoutubeLanguagePreferences = "&gl=US&hl=en";
        /// <summary>
        /// Matched only against titles that are already lower-cased, so the regex needs no
        /// IgnoreCase option; a hit earns the entry the trusted-words bonus in sorting.
        /// </summary>
        private const string TitleTrustedWords = "(original)" + "|(lyrics)" + "|(official)" + "|(translation)" + @"|(album\s*version)";
        private const string TitleYear = @"(19|20)[\d]{2}";

        private readonly IYoutubeVideoPageParser _youtubeVideoPageParser;
        private readonly Regex _titleTrustedWords;
        private readonly Regex _titleYear;
        private string _originalTitleLowerProcessed;
        /// <summary>
        /// Years found in the track's own artist and name; ProcessTitle keeps these in both titles,
        /// so a matching year doesn't lower the similarity.
        /// </summary>
        private HashSet<string> _excludes;
        private IYoutubeVideoEntriesProvider _youtubeApiEntriesProvider;

        public YoutubeApiSortedVideoEntriesProvider(
            IYoutubeVideoEntriesProvider youtubeApiEntriesProvider,
            IYoutubeVideoPageParser youtubeVideoPageParser)
        {
            _youtubeApiEntriesProvider = youtubeApiEntriesProvider;

            _titleTrustedWords = new Regex(TitleTrustedWords, RegexOptions.Compiled);
            _titleYear = new Regex(TitleYear, RegexOptions.Compiled);
            _excludes = new HashSet<string>();
            _youtubeVideoPageParser = youtubeVideoPageParser;
        }

        public YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            ProcessOriginalTrack(track);


            var entries = _youtubeApiEntriesProvider.GetEntries(track, resultEntriesCount, processingEntriesCount);
            FillSortingMetrics(entries, track);

            YoutubeVideoEntry[] separatedEntries;
            entries = SeparateNotSuitableEntries(entries, out separatedEntries);

            SortEntries(entries, resultEntriesCount);
            SortSeparatedEntries(separatedEntries);

            return MergeWithSeparatedEntries(entries, separatedEntries);
        }

        private void FillSortingMetrics(YoutubeVideoEntry[] entries, ITrack track)
        {
            int searchResultIndex = 0;
            foreach (var entry in entries)
            {
                var titleLower = entry.Title.ToLower(CultureInfo.InvariantCulture);
                var hasTrustedWords = _titleTrustedWords.IsMatch(titleLower);
                var titleProcessed = YoutubeTitleProcessor.ProcessTitle(titleLower, _excludes);
                var titleSimilarity = _levenstein.GetSimilarity(titleProcessed, _originalTitleLowerProcessed);
                // Rounded absolute gap in seconds; e.g. a 215.4 s track against a 230 s video
                // gives 15.
                var durationDifference = (int)Math.Round(Math.Abs(track.Duration.TotalSeconds - entry.Duration.TotalSeconds));

                entry.TitleSimilarity = titleSimilarity;
                entry.DurationDifference = durationDifference;
                entry.HasTrustedWords = hasTrustedWords;
                entry.SearchResultIndex = searchResultIndex;
                searchResultIndex++;
            }
        }

        private YoutubeVideoEntry[] SeparateNotSuitableEntries(YoutubeVideoEntry[] entries, out YoutubeVideoEntry[] separatedEntries)
        {
            var result = new List<YoutubeVideoEntry>();
            var exceptions = new List<YoutubeVideoEntry>();
            const double titleSimilarityThreshold = 0.5;
            const double durationDifferenceThreshold = 60;
            foreach (var entry in entries)
            {
                // Either limit alone separates the entry; e.g. similarity 0.45 with a 20 s gap
                // sets only NotSuitableByTitle.
                bool notSuitableByTitle = entry.TitleSimilarity < titleSimilarityThreshold;
                bool notSuitableByDuration = entry.DurationDifference > durationDifferenceThreshold;
                if (notSuitableByTitle || notSuitableByDuration)
                {
                    entry.NotSuitableByTitle = notSuitableByTitle;
                    entry.NotSuitableByDuration = notSuitableByDuration;
                    exceptions.Add(entry);
                }
                else
                {
                    result.Add(entry);
                }
            }
            separatedEntries = exceptions.ToArray();
            return result.ToArray();
        }

        private void SortEntries(YoutubeVideoEntry[] entries, int resultEntriesCount)
        {
            // The first sort picks the likeliest entries, so only the top resultEntriesCount pay
            // for a page download; CanBuyContent then changes their scores, so the array is sorted
            // again.
            var comparer = new YoutubeVideoEntryComparer(entries.Length);
            Array.Sort(entries, comparer);
            var count = Math.Min(entries.Length, resultEntriesCount);
            for (int i = 0; i < count; i++)
            {
                entries[i].CanBuyContent = ObtainCanBuyContent(entries[i]);
            }
            Array.Sort(entries, comparer);
        }

        private void ProcessOriginalTrack(ITrack track)
        {
            // Cleared first so that years from a previous track don't carry over into this one.
            _excludes.Clear();

            var titleLower = (track.ArtistName + " " + track.TrackName).ToLower(CultureInfo.InvariantCulture);

            var originalMatches = _titleYear.Matches(titleLower);
            foreach (Match match in originalMatches)
            {
                _excludes.Add(match.Value);
            }

            _originalTitleLowerProcessed = YoutubeTitleProcessor.ProcessTitle(titleLower, _excludes);
        }

        private bool ObtainCanBuyContent(YoutubeVideoEntry entry)
        {
            // entry.Url is a site-relative path such as the "/watch?v=" form built by
            // YoutubeApiVideoEntriesProvider, so the language parameters are appended with '&'.
            var youtubeVideoPage = YoutubeDomain + entry.Url + YoutubeLanguagePreferences;
            return _youtubeVideoPageParser.Parse(youtubeVideoPage).CanBuyContent;
        }

        private void SortSeparatedEntries(YoutubeVideoEntry[] separatedEntries)
        {
            var comparer = new YoutubeVideoEntryComparer(separatedEntries.Length);
            Array.Sort(separatedEntries, comparer);
        }

        private YoutubeVideoEntry[] MergeWithSeparatedEntries(YoutubeVideoEntry[] entries, YoutubeVideoEntry[] separatedEntries)
        {
            var result = new YoutubeVideoEntry[entries.Length + separatedEntries.Length];
            entries.CopyTo(result, 0);
            // Suitable entries come first, then the separated ones, each group keeping its own
            // sorted order.
            separatedEntries.CopyTo(result, entries.Length);
            return result;
        }
    }
}
