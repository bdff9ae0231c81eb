using System;

namespace SolraVio.Interface
{
    /// <summary>
    /// One playable version of a track found by a content searcher.
    /// </summary>
    public interface ITrackToken
    {
        /// <summary>
        /// Address of the version's content.
        /// </summary>
        string Url { get; }

        /// <summary>
        /// Length of the version in seconds.
        /// </summary>
        long Duration { get; }

        /// <summary>
        /// Identifies the content provider that found the version.
        /// </summary>
        object ContentProviderId { get; }

        /// <summary>
        /// How well the version matches the searched track, from 0 to 1.
        /// </summary>
        double Rank { get; }
    }

    /// <summary>
    /// A version of a track found by a content searcher.
    /// </summary>
    public class TrackToken : ITrackToken
    {
        #region Properties

        /// <summary>
        /// Address of the version's content.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Length of the version in seconds.
        /// </summary>
        public long Duration { get; set; }

        /// <summary>
        /// Identifies the content provider that found the version.
        /// </summary>
        public object ContentProviderId { get; set; }

        /// <summary>
        /// How well the version matches the searched track, from 0 to 1.
        /// </summary>
        public double Rank { get; set; }

        #endregion
    }
}
