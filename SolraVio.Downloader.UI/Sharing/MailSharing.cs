/*
 * Produces the mail share link: a mailto URI whose subject is a fixed constant and whose body is
 * the text from GetNextMessage followed by the share URL that GetSharingUrl builds for the "mail"
 * channel.
 */
using SolraVio.Downloader.UI.Contexts;

namespace SolraVio.Downloader.UI.Sharing
{
    public class MailSharing : SharingProviderBase
    {
        private const string _mailUrlShare = "mailto:user@example.com?subject={0}&body={1}";
        private const string _mailSubject = "mail subject";

        public MailSharing(IApplicationContext applicationContext)
            : base(applicationContext)
        {}

        public override string GetText(string artistName, string trackName)
        {
            string result = string.Format(_mailUrlShare, _mailSubject, GetNextMessage(artistName, trackName) + GetSharingUrl("mail", artistName, trackName));
            return result;
        }
    }
}
