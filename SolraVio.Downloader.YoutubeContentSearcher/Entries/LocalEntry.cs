/*
 * Immutable record of a downloaded track, holding its length and file path, which can be set only
 * through the constructor.
 */
namespace SolraVio.Downloader.YoutubeContentSearcher.Entries
{
    public class LocalEntry
    {
        #region Constructors

        public LocalEntry(int trackLength, string trackPath)
        {
            TrackLength = trackLength;
            TrackPath = trackPath;
        }

        #endregion

        #region Properties

        public int TrackLength { get; private set; }
        public string TrackPath { get; private set; }
        #endregion
    }
}
