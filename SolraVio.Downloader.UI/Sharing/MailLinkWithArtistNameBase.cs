/*
 * Builds a mailto link for sharing a track. Subclasses supply the subject and body text, and
 * Insert escapes them and the fixed signature into a template where a blank line separates body
 * from signature.
 */
using System;

namespace SolraVio.Downloader.UI.Sharing
{
    internal abstract class MailLinkWithArtistNameBase : ISharingLink
    {
        private readonly string _signature;
        /// <summary>
        /// The two newlines are escaped here, becoming %0A%0A, while {0}, {1} and {2} stay as
        /// string.Format placeholders.
        /// </summary>
        private readonly string _mailUrlShare = "mailto:?subject={0}&body={1}" + Uri.EscapeDataString("\n\n") + "{2}";

        protected MailLinkWithArtistNameBase(string signature)
        {
            _signature = signature;
        }

        #region ISharingLink Members

        public string Insert(string artistName, string trackName)
        {
            return string.Format(_mailUrlShare,
                                 Uri.EscapeDataString(PrepareSubject(artistName, trackName)),
                                 Uri.EscapeDataString(PrepareBody(artistName, trackName)), Uri.EscapeDataString(_signature));
        }

        #endregion

        protected abstract string PrepareSubject(string artistName, string trackName);

        protected abstract string PrepareBody(string artistName, string trackName);
    }
}
