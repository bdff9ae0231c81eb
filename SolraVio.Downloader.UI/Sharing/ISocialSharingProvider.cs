/*
 * Returns sharing text for a given artist and track.
 */
namespace SolraVio.Downloader.UI.Sharing
{
    public interface ISocialSharingProvider
    {
        string GetText(string artistName, string trackName);
    }
}
