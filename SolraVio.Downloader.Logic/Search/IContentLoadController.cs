using System;
using System.Collections.Generic;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.Search
{
    /// <summary>
    /// Controls loading process of content info for tracks.
    /// </summary>
    public interface IContentLoadController
    {
        /// <summary>
        /// Will load contentInfo ASAP
        /// </summary>
        void Enqueue(ITrack track, bool highestPriority = false);

        /// <summary>
        /// Queue will be evaluated only with this property is true
        /// </summary>
        bool IsEnabled { get; }

        /// <summary>
        /// Snapshot of tracks still waiting for content info.
        /// </summary>
        IEnumerable<ITrack> TracksQueue { get; }

        /// <summary>
        /// Keep single track with highest priority in queue (all othe ones will be removed)
        /// </summary>
        bool KeepSingleHighestPriorityTrack { get; set; }

        /// <summary>
        /// Removes track from queue if found.
        /// </summary>
        void Remove(ITrack track);

        /// <summary>
        /// Clear loading queue
        /// </summary>
        void Clear();

        /// <summary>
        /// Cancels in-flight loads, unlike Clear, which empties the queue.
        /// </summary>
        void CancellAll();
        
        /// <summary>
        /// Track proceed by OK, content info has loaded. Can be taken from queue.
        /// </summary>
        event GenericEventHandler<ITrack, IEnumerable<IContentInfo>> ContentInfoLoaded;

        /// <summary>
        /// Track proceed for any reason, will not be evaluated - can be taken from queue 
        /// </summary>
        event GenericEventHandler<ITrack> TrackDequeued;

        /// <summary>
        /// Load content loading error for track. Can be taken from queue.
        /// </summary>
        event GenericEventHandler<ITrack, Exception> TrackLoadingErrorOccurred;
    }
}
