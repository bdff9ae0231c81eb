/*
 * Data holder for one YouTube search hit. Besides the IEntry members it keeps a playback link and
 * its content type, the video title, and scoring flags and numbers such as title similarity and
 * duration difference. Every member is a plain auto-property with no validation, so whoever fills
 * it decides the values and their units.
 */
using SolraVio.Downloader.AudioExtractor;

namespace SolraVio.Downloader.YoutubeContentSearcher.Entries
{
    public class YoutubeVideoEntry : IEntry
    {
        #region Properties

        public string Url { get; set; }
        public string PlaybackUrl { get; set; }
        public DirectLinkContentType PlaybackUrlContentType { get; set; }
        public System.TimeSpan Duration { get; set; }
        public LocalEntry LocalEntry { get; set; }
        public ContentSelectorInfo ContentSelectorInfo { get; set; }

        /// <summary>
        /// the title of the video on YouTube service
        /// </summary>
        public string Title { get; set; }

        public bool CanBuyContent { get; set; }

        public double TitleSimilarity { get; set; }

        public int DurationDifference { get; set; }

        public bool HasTrustedWords { get; set; }

        public bool NotSuitableByTitle { get; set; }

        public bool NotSuitableByDuration { get; set; }

        public int SearchResultIndex { get; set; }

        #endregion
    }
}
