using System;

namespace SolraVio.Downloader.AudioExtractor
{
    /// <summary>
    /// Finds the direct media link of a YouTube video.
    /// </summary>
    public interface IYoutubeParser
    {
        /// <summary>
        /// Raised with the page address when a page can't be parsed.
        /// </summary>
        event Action<Uri, YoutubeIssueTypes> ParsingIssueOccured;

        /// <summary>
        /// The direct media link of the video (a bare id or a /watch?v= path), or null.
        /// </summary>
        string GetContentDirectLink(string videoId);

        /// <summary>
        /// The direct media link and the kind of content it holds.
        /// </summary>
        string GetContentDirectLink(string videoId, out DirectLinkContentType type);
    }
}
