/*
 * Contract for computing an entry's fingerprint, with ClearCache for removing whatever was
 * fetched.
 */
using SolraVio.Downloader.YoutubeContentSearcher.Entries;

namespace SolraVio.Downloader.YoutubeContentSearcher.Fingerprints
{
    public interface IFingerprintsProvider : ICacheble
    {
        #region Methods

        object ComputeFingerprint(IEntry entry);

        #endregion
    }
}
