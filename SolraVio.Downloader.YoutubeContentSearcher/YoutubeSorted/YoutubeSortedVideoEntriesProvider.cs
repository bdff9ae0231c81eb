/*
 * Ranks search results for a track. YoutubeSortedVideoEntriesProvider hooks into its base class:
 * GetEntries normalizes the track title and clears leftover state, ProcessSearchResult scores each
 * result and holds back those failing the title or duration limit, and ProcessVideoEntries sorts
 * the kept entries, checks the top ones' video pages for buyable content, sorts again and appends
 * the held-back entries. YoutubeVideoEntryComparer orders entries by a weighted score of those
 * metrics, best first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Downloader.Infrastructure.Abstract;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Downloader.YoutubeContentSearcher.Tools;
using SolraVio.Downloader.YoutubeContentSearcher.YoutubeVideoPage;
using SimMetricsApi = SimMetrics.Net.API;
using SimMetricsMetricUtilities = SimMetrics.Net.Metric;

namespace SolraVio.Downloader.YoutubeContentSearcher.YoutubeSorted
{
    /// <summary>
    /// Orders entries by a weighted total score, higher first; the weights sum to 1.0, so with each
    /// metric in 0.0 to 1.0 the total stays in that range too.
    /// </summary>
    internal class YoutubeVideoEntryComparer : IComparer<YoutubeVideoEntry>
    {
        public const double TitleSimilarityThreshold = 0.5;
        public const long DurationDifferenceThreshold = 60;
        /// <summary>
        /// Totals this close count as equal; because Array.Sort and List.Sort aren't stable, such
        /// entries may end up in either order.
        /// </summary>
        private const double TotalSimilarityEpsilon = 0.05;
        private const double TitleSimilarityWeight = 0.4;
        private const double DurationSimilarityWeight = 0.1;
        private const double CanBuyContentWeight = 0.1;
        private const double SearchRelevanceWeight = 0.2;
        private const double HasTrustedWordsWeight = 0.2;

        /// <summary>
        /// Total number of ranked entries, used to scale SearchResultIndex into a relevance value.
        /// </summary>
        private readonly int _entriesCount;

        public YoutubeVideoEntryComparer(int entriesCount)
        {
            _entriesCount = entriesCount;
        }

        #region Implementation of IComparer<YoutubeVideoEntry>

        /// <summary>
        /// Compares the specified YoutubeVideoEntries by certain metrics.
        /// </summary>
        /// <param name="first">The first YoutubeVideoEntry.</param>
        /// <param name="second">The second YoutubeVideoEntry</param>
        /// <returns>
        /// <para>-1 when first is more relevant than second</para>
        /// <para>0 when both are equally relevant</para>
        /// <para>1 when first is less relevant than second</para>
        /// </returns>
        public int Compare(YoutubeVideoEntry first, YoutubeVideoEntry second)
        {
            var firstTitleSimilarity = GetTitleSimilarity(first);
            var firstDurationSimilarity = GetDurationSimilarity(first);
            var firstCanBuyContentPresence = GetCanBuyContentPresence(first);
            var firstSearchRelevance = GetSearchRelevance(first);
            var firstHasTrustedWords = GetHasTrustedWords(first);
            // Worked example: similarity 0.8, a 15 s gap (0.75), not buyable, index 0 and trusted
            // words give 0.32 + 0.075 + 0 + 0.2 + 0.2 = 0.795.
            var firstTotalSimilarity = TitleSimilarityWeight * firstTitleSimilarity +
                                       DurationSimilarityWeight * firstDurationSimilarity +
                                       CanBuyContentWeight * firstCanBuyContentPresence +
                                       SearchRelevanceWeight * firstSearchRelevance +
                                       HasTrustedWordsWeight * firstHasTrustedWords;

            var secondTitleSimilarity = GetTitleSimilarity(second);
            var secondDurationSimilarity = GetDurationSimilarity(second);
            var secondCanBuyContentPresence = GetCanBuyContentPresence(second);
            var secondSearchRelevance = GetSearchRelevance(second);
            var secondHasTrustedWords = GetHasTrustedWords(second);
            var secondTotalSimilarity = TitleSimilarityWeight * secondTitleSimilarity +
                                       DurationSimilarityWeight * secondDurationSimilarity +
                                       CanBuyContentWeight * secondCanBuyContentPresence +
                                       SearchRelevanceWeight * secondSearchRelevance +
                                       HasTrustedWordsWeight * secondHasTrustedWords;

            // E.g. totals of 0.795 and 0.76 differ by 0.035 and so compare as equal.
            if (IsInEpsilonNeighborhood(firstTotalSimilarity, secondTotalSimilarity, TotalSimilarityEpsilon))
            {
                return 0;
            }
            // A higher total returns -1, so the better entry sorts first in ascending order.
            if (firstTotalSimilarity > secondTotalSimilarity)
            {
                return -1;
            }
            return 1;
        }

        private static bool IsInEpsilonNeighborhood(double x, double y, double epsilon)
        {
            return (Math.Abs(x - y) <= epsilon);
        }
        
        /// <summary>
        /// <para>1.0 - totally similar and 0.0 - totally different</para>
        /// <para>entry.TitleSimilarity is used</para>
        /// </summary>
        /// <param name="entry"></param>
        /// <returns>real number between [0.0, 1.0] </returns>
        private double GetTitleSimilarity(YoutubeVideoEntry entry)
        {
            return entry.TitleSimilarity;
        }

        /// <summary>
        /// special metric that compares durations
        /// <para>entry.DurationDifference is the difference between durations in seconds</para>
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <returns>real number between [0.0, 1.0]</returns>
        private double GetDurationSimilarity(YoutubeVideoEntry entry)
        {
            // Linear falloff capped at the 60 s threshold: a 15 s gap gives 0.75, and a gap of 60
            // s or more gives 0.0.
            double seconds = entry.DurationDifference/(double)DurationDifferenceThreshold;
            if (seconds > 1.0)
            {
                seconds = 1.0;
            }
            return 1.0 - seconds;
        }

        /// <summary>
        /// special metric that compares can buy available on video page
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <returns>real number between [0.0, 1.0]</returns>
        private double GetCanBuyContentPresence(YoutubeVideoEntry entry)
        {
            if (entry.CanBuyContent == false)
            {
                return 0.0;
            }
            return 1.0;
        }
        
        /// <summary>
        ///  metric of relationship between relevance and id in youtube search results
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        private double GetSearchRelevance(YoutubeVideoEntry entry)
        {
            // The first result scores 1.0 and the last 0.0; e.g. index 3 of 10 entries gives 1 -
            // 3/9 ≈ 0.667.
            double positionInSearch = (double)entry.SearchResultIndex / (_entriesCount - 1);
            return 1.0 - positionInSearch;
        }

        private double GetHasTrustedWords(YoutubeVideoEntry entry)
        {
            if (entry.HasTrustedWords == false)
            {
                return 0.0;
            }
            return 1.0;
        }

        #endregion
    }

    public class YoutubeSortedVideoEntriesProvider : YoutubeVideoEntriesProvider
    {
        private const string YoutubeDomain = "https://www.youtube.com";
        private const string YoutubeLanguagePreferences = "&gl=US&hl=en";
        private const string TitleYear = @"(19|20)[\d]{2}";
        private const string TitleTrustedWords = "(original)" + "|(lyrics)" + "|(official)" + "|(translation)" + @"|(album\s*version)";
        
        private readonly Regex _titleYear;
        private readonly Regex _titleTrustedWords;

        /// <summary>
        /// This field and _excludes are rebuilt at the start of each GetEntries call and read by
        /// ProcessSearchResult for every result.
        /// </summary>
        private string _originalTitleLowerProcessed;
        private HashSet<string> _excludes;

        /// <summary>
        /// Results that failed a limit during the current call; they are kept so they can be sorted
        /// and appended after the suitable ones.
        /// </summary>
        private readonly List<YoutubeVideoEntry> _notSuitableRecords;

        private SimMetricsApi.AbstractStringMetric _levenstein = new SimMetricsMetricUtilities.Levenstein();

        /// <summary>
        /// Created here rather than injected; each Parse call downloads a page to detect buyable
        /// content.
        /// </summary>
        private readonly YoutubeVideoPageParser _youtubeVideoPageParser;


        public YoutubeSortedVideoEntriesProvider(IInfrastructure infrastructure, IYoutubeParser youtubeParser)
            : base(infrastructure, youtubeParser)
        {
            _titleYear = new Regex(TitleYear, RegexOptions.Compiled);
            _titleTrustedWords = new Regex(TitleTrustedWords, RegexOptions.Compiled);

            _youtubeVideoPageParser = new YoutubeVideoPageParser();
            _excludes = new HashSet<string>();

            _notSuitableRecords = new List<YoutubeVideoEntry>();
        }

        public override YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            // Must run before the base call, because ProcessSearchResult compares each result
            // against the normalized track title built here.
            ProcessOriginalTrack(track);

            // Cleared before the base search so that records from a previous track aren't appended
            // to this one.
            _notSuitableRecords.Clear();
            return base.GetEntries(track, resultEntriesCount, processingEntriesCount);
        }

        protected override YoutubeVideoEntry ProcessSearchResult(ITrack track, int searchResultIndex, string videoPageLink, string title, TimeSpan duration)
        {
            var titleLower = title.ToLower(CultureInfo.InvariantCulture);
            var hasTrustedWords = _titleTrustedWords.IsMatch(titleLower);
            var titleProcessed = YoutubeTitleProcessor.ProcessTitle(titleLower, _excludes);
            var titleSimilarity = _levenstein.GetSimilarity(titleProcessed, _originalTitleLowerProcessed);
            // Rounded absolute gap in seconds; e.g. 215.4 s against 230 s gives 15.
            var durationDifference = (int)Math.Round(Math.Abs(track.Duration.TotalSeconds - duration.TotalSeconds));

            var entry = new YoutubeVideoEntry
            {
                Url = videoPageLink,
                Title = title,
                Duration = duration,
                TitleSimilarity = titleSimilarity,
                DurationDifference = durationDifference,
                HasTrustedWords = hasTrustedWords,
                SearchResultIndex = searchResultIndex
            };

            const double titleSimilarityThreshold = 0.5;
            const double durationDifferenceThreshold = 60;
            // Either limit alone holds the entry back; e.g. similarity 0.45 with a 20 s gap sets
            // only NotSuitableByTitle.
            if (titleSimilarity < titleSimilarityThreshold || durationDifference > durationDifferenceThreshold)
            {
                entry.NotSuitableByTitle = titleSimilarity < titleSimilarityThreshold;
                entry.NotSuitableByDuration = durationDifference > durationDifferenceThreshold;
                _notSuitableRecords.Add(entry);
                // Returns null instead of the entry; the scored entry is kept in
                // _notSuitableRecords and is added to the end of the list in ProcessVideoEntries.
                return null;
            }
            return entry;
        }

        private void ProcessOriginalTrack(ITrack track)
        {
            _excludes.Clear();

            var titleLower = (track.ArtistName + " " + track.TrackName).ToLower(CultureInfo.InvariantCulture);

            // Years in the track's own title go into _excludes so that ProcessTitle keeps them in
            // both titles; e.g. for track "Summer 1999", a result "summer 1999 remaster 2005"
            // becomes "summer 1999 remaster", while "2005" turns into a space.
            var originalMatches = _titleYear.Matches(titleLower);
            foreach (Match match in originalMatches)
            {
                _excludes.Add(match.Value);
            }

            _originalTitleLowerProcessed = YoutubeTitleProcessor.ProcessTitle(titleLower, _excludes);
        }
   
        protected override void ProcessVideoEntries(List<YoutubeVideoEntry> youtubeVideoEntries)
        {
            // One comparer, sized by both lists together, orders the kept entries and the
            // held-back entries.
            var comparer = new YoutubeVideoEntryComparer(youtubeVideoEntries.Count + _notSuitableRecords.Count);
            // The first sort chooses which entries get a page download, at most
            // _resultEntriesCount of them; CanBuyContent then changes their totals, so the list is
            // sorted again.
            youtubeVideoEntries.Sort(comparer);
            var count = Math.Min(youtubeVideoEntries.Count, _resultEntriesCount);
            for (var i = 0; i < count; i++)
            {
                var youtubeVideoPage = YoutubeDomain + youtubeVideoEntries[i].Url + YoutubeLanguagePreferences;
                var videoPageInfo = _youtubeVideoPageParser.Parse(youtubeVideoPage);
                youtubeVideoEntries[i].CanBuyContent = videoPageInfo.CanBuyContent;
            }
            youtubeVideoEntries.Sort(comparer);
            _notSuitableRecords.Sort(comparer);
            // Held-back entries are appended after the suitable ones, in their own sorted order.
            youtubeVideoEntries.AddRange(_notSuitableRecords);
        }
    }
}
