/*
 * Exception thrown by the searcher when the entries provider returns null; it has the usual four
 * constructors, and the protected one restores state when a [Serializable] instance is
 * deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    [Serializable]
    public class YoutubeContentSearcherException : Exception
    {
        public YoutubeContentSearcherException()
        {
        }

        public YoutubeContentSearcherException(string message)
            : base(message)
        {
        }

        public YoutubeContentSearcherException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected YoutubeContentSearcherException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
