/*
 * Common shape of a searchable entry: its URL, its duration, the downloaded local copy and the
 * selector outcome label.
 */
using SolraVio.Downloader.AudioExtractor;

namespace SolraVio.Downloader.YoutubeContentSearcher.Entries
{
    public interface IEntry
    {
        #region Properties

        string Url { get; set; }
        System.TimeSpan Duration { get; set; }
        LocalEntry LocalEntry { get; set; }
        ContentSelectorInfo ContentSelectorInfo { get; set; }

        #endregion
    }
}
