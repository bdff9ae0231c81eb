/*
 * Named outcome values that entries keep in their ContentSelectorInfo property; nothing in this
 * code assigns them.
 */
namespace SolraVio.Downloader.YoutubeContentSearcher.Entries
{
    public enum ContentSelectorInfo
    {
        None,
        Vkontakte,
        YoutubetWithStandard,
        Youtube3x3,
        Youtube3x3Failed,
        YoutubeFirstRecord,
        YoutubeUseFirstIfCanBuy,
        NotFound,
        UnknownDownloader
    }
}
