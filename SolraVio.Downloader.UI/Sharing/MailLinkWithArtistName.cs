/*
 * Fills a message template that names the artist, using string.Format on the subject and body
 * templates given at construction; the subject gets the track as {0} and the artist as {1}, and
 * the signature goes to the base class.
 */
using System;

namespace SolraVio.Downloader.UI.Sharing
{
    internal class MailLinkWithArtistName : MailLinkWithArtistNameBase
    {
        private readonly string _subjectFormat;
        private readonly string _bodyFormat;

        public MailLinkWithArtistName(string subjectFormat, string bodyFormat, string signature)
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
            // Body placeholders: {0} is the raw artist name and {1} the same name percent-escaped
            // for use inside a link, e.g. "AC DC" becomes "AC%20DC"; a template with a higher
            // index throws FormatException.
            return string.Format(_bodyFormat, artistName, Uri.EscapeDataString(artistName));
        }
    }
}
