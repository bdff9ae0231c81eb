/*
 * Fills a message template that names both track and artist, formatting the subject and body from
 * the templates given at construction; the signature goes to the base class.
 */
using System;

namespace SolraVio.Downloader.UI.Sharing
{
    internal class MailLinkWithTrackAndArtistName : MailLinkWithArtistNameBase
    {
        private readonly string _subjectFormat;
        private readonly string _bodyFormat;

        public MailLinkWithTrackAndArtistName(string subjectFormat, string bodyFormat, string signature)
            : base(signature)
        {
            _subjectFormat = subjectFormat;
            _bodyFormat = bodyFormat;
        }

        protected override string PrepareSubject(string artistName, string trackName)
        {
            return string.Format(_subjectFormat, trackName, artistName);
        }

        protected override string PrepareBody(string artistName, string trackName)
        {
            // Body placeholders: {0} track, {1} artist, {2} escaped artist, {3} escaped track; the
            // escaped forms are for putting the names inside a link, so "A&B" becomes "A%26B".
            return string.Format(_bodyFormat, trackName, artistName, Uri.EscapeDataString(artistName), Uri.EscapeDataString(trackName));
        }
    }
}
