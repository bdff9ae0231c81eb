/*
 * Supplies the available sharing links as an array.
 */
namespace SolraVio.Downloader.UI.Sharing
{
    public interface ISharingMessageReader
    {
        ISharingLink[] GetMessages();
    }
}
