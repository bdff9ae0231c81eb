/*
 * Returns the next sharing text for a given artist and track.
 */
namespace SolraVio.Downloader.UI.Sharing
{
    public interface ISharingMessagesBag
    {
        string TakeNext(string artistName, string trackName);
    }
}
