/*
 * Builds a string from an artist name and a track name.
 */
namespace SolraVio.Downloader.UI.Sharing
{
    public interface ISharingLink
    {
        string Insert(string artistName, string trackName);
    }
}
