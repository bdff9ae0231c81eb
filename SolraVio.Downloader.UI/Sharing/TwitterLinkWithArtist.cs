/*
 * Fills a format string with the artist name, where {0} gets the name as given and {1} gets its
 * escaped form; the track name is not used.
 */
namespace SolraVio.Downloader.UI.Sharing
{
    using System;

    public class TwitterLinkWithArtist : TwitterLinkBase
    {
        readonly string _format;

        public TwitterLinkWithArtist(string format)
        {
            this._format = format;
        }

        protected override string PrepareTwit(string artistName, string trackname)
        {
            return string.Format(_format, artistName , Uri.EscapeDataString(artistName));
        }
    }
}
