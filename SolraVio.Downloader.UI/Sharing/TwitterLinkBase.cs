/*
 * Builds a Twitter share URL whose text parameter is the escaped message that a subclass's
 * PrepareTwit makes from the artist and track names.
 */
namespace SolraVio.Downloader.UI.Sharing
{
    using System;

    public abstract class TwitterLinkBase : ISharingLink
    {
        private const string _twitterUrlShare = @"http://twitter.com/share?text={0}";

        public string Insert(string artistName, string trackName)
        {
            return String.Format(_twitterUrlShare, Uri.EscapeDataString(this.PrepareTwit(artistName, trackName)));
        }

        protected abstract string PrepareTwit(string artistName, string trackname);
    }
}
