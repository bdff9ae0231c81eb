/*
 * Supplies the Twitter message set from the UI resource strings as a new array of five links on
 * each call; the fourth is an artist link and the rest are track links.
 */
namespace SolraVio.Downloader.UI.Sharing
{
    public class ResourceTwitterSharingMessageReader : ISharingMessageReader
    {
        public ISharingLink[] GetMessages()
        {
            return new ISharingLink[]
                    {
                        new TwitterLinkWithTrack(SolraVio_Downloader_UI.msgTwitterShareMessage1),
                        new TwitterLinkWithTrack(SolraVio_Downloader_UI.msgTwitterShareMessage2),
                        new TwitterLinkWithTrack(SolraVio_Downloader_UI.msgTwitterShareMessage3),
                        new TwitterLinkWithArtist(SolraVio_Downloader_UI.msgTwitterShareMessage4),
                        new TwitterLinkWithTrack(SolraVio_Downloader_UI.msgTwitterShareMessage5),
                    };
        }
    }
}
