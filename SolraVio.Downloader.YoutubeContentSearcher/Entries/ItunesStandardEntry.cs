/*
 * Plain IStandardEntry implementation that holds a URL, a duration, a local copy and a selector
 * label in auto-properties, with no logic.
 */
using System;

namespace SolraVio.Downloader.YoutubeContentSearcher.Entries
{
    public class ItunesStandardEntry : IStandardEntry
    {
        #region Properties

        public string Url { get; set; }
        public TimeSpan Duration { get; set; }
        public LocalEntry LocalEntry { get; set; }
        public ContentSelectorInfo ContentSelectorInfo { get; set; }

        #endregion
    }
}
