/*
 * Fills a format string with the track name, where {0} gets the name as given and {1} gets its
 * escaped form; the artist name is not used.
 */
namespace SolraVio.Downloader.UI.Sharing
{
    using System;

    public class TwitterLinkWithTrack : TwitterLinkBase
    {
        readonly string _format;

        public TwitterLinkWithTrack(string format)
        {
            this._format = format;
        }

        protected override string PrepareTwit(string artistName, string trackname)
        {
            return string.Format(_format, trackname, Uri.EscapeDataString(trackname));
        }
    }
}
