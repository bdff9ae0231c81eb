/*
 * Holds one search result that does not change after construction; the searcher fills it and the
 * downloader passes StandardEntry and YoutubeEntries to the selector.
 */
using System;
using System.ComponentModel;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    public class YoutubeContentInfo : IContentInfo
    {
        public YoutubeContentInfo(object providerId, double rank, long size, TimeSpan duration, IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeEntries)
        {
            ProviderId = providerId;
            Rank = rank;
            Size = size;
            Duration = duration;
            StandardEntry = standardEntry;
            YoutubeEntries = youtubeEntries;
        }

        public object ProviderId { get; private set; }

        /// <summary>
        /// The searcher sets 0.4 for search results and 0.99 for direct video-id tracks.
        /// </summary>
        public double Rank { get; private set; }

        /// <summary>
        /// The searcher always passes 0.
        /// </summary>
        public long Size { get; private set; }

        public TimeSpan Duration { get; private set; }

        public IStandardEntry StandardEntry { get; private set; }

        public YoutubeVideoEntry[] YoutubeEntries { get; private set; }


        public event PropertyChangedEventHandler PropertyChanged;
    }
}
