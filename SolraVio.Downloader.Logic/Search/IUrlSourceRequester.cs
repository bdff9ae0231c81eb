/*
 * Declares one method that takes a URL string and returns a string.
 */
namespace SolraVio.Downloader.Logic.Search
{
    public interface IUrlSourceRequester
    {
        string RequestSource(string url);
    }
}
