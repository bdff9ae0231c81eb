/*
 * Supplies the mail message set from the UI resource strings: five link objects, each pairing a
 * numbered subject and body template with the same shared signature.
 */
namespace SolraVio.Downloader.UI.Sharing
{
    internal class ResourceMailSharingMessageReader : ISharingMessageReader
    {
        /// <summary>
        /// Builds new instances on every call; entry four uses the artist-only template, so its
        /// resource body may use only {0} and {1}, while the others may use up to {3}.
        /// </summary>
        public ISharingLink[] GetMessages()
        {
            return new ISharingLink[]
                    {
                        new MailLinkWithTrackAndArtistName(SolraVio_Downloader_UI.msgEmailShareMessageSubject1, SolraVio_Downloader_UI.msgEmailShareMessage1, SolraVio_Downloader_UI.msgEmailShareMessageSignature),
                        new MailLinkWithTrackAndArtistName(SolraVio_Downloader_UI.msgEmailShareMessageSubject2, SolraVio_Downloader_UI.msgEmailShareMessage2, SolraVio_Downloader_UI.msgEmailShareMessageSignature),
                        new MailLinkWithTrackAndArtistName(SolraVio_Downloader_UI.msgEmailShareMessageSubject3, SolraVio_Downloader_UI.msgEmailShareMessage3, SolraVio_Downloader_UI.msgEmailShareMessageSignature),
                        new MailLinkWithArtistName(SolraVio_Downloader_UI.msgEmailShareMessageSubject4, SolraVio_Downloader_UI.msgEmailShareMessage4, SolraVio_Downloader_UI.msgEmailShareMessageSignature),
                        new MailLinkWithTrackAndArtistName(SolraVio_Downloader_UI.msgEmailShareMessageSubject5, SolraVio_Downloader_UI.msgEmailShareMessage5, SolraVio_Downloader_UI.msgEmailShareMessageSignature),
                    };
        }
    }
}
