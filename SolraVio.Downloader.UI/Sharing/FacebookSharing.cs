/*
 * Builds a Facebook share link for a track by filling the sharer URL template with a sharing URL
 * and a summary message, both obtained from the base provider.
 */
using SolraVio.Downloader.UI.Contexts;
using Common;

namespace SolraVio.Downloader.UI.Sharing
{
    public class FacebookSharing: SharingProviderBase
    {
        private const string _facebookUrlShare = "http://www.facebook.com/sharer.php?s=100&p[url]={0}&p[title]={1}&p[summary]={2}";
        private const string _title = "title";
        
        public FacebookSharing(IApplicationContext applicationContext) : base(applicationContext)
        {
        }

        public override string GetText(string artistName, string trackName)
        {
            // The title slot always receives the literal word held in _title, not the artist or
            // track name.
            return string.Format(_facebookUrlShare, GetSharingUrl("facebook", artistName, trackName),
                                 _title, GetNextMessage(artistName, trackName));
        }
    }
}
