namespace SolraVio.Downloader.AudioExtractor
{
    /// <summary>
    /// Why a watch page could not be parsed.
    /// </summary>
    public enum YoutubeIssueTypes
    {
        /// <summary>
        /// The page holds no stream map.
        /// </summary>
        StreamMapNotFound,

        /// <summary>
        /// The stream map holds no MP4 link.
        /// </summary>
        Mp4StreamNotFound
    }
}
