/*
 * Contract for scoring two fingerprints, passed as objects, into a float.
 */
namespace SolraVio.Downloader.YoutubeContentSearcher.Fingerprints
{
    public interface IFingerprintsComparer
    {
        float Compare(object firstFingerprint, object secondFingerprint);
    }
}
