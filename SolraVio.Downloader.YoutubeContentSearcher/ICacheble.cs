/*
 * Contract for anything that can drop its cached data on request.
 */
namespace SolraVio.Downloader.YoutubeContentSearcher
{
    public interface ICacheble
    {
        void ClearCache();
    }
}
