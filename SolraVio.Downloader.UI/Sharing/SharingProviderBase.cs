using System;
using SolraVio.Downloader.UI.Contexts;

namespace SolraVio.Downloader.UI.Sharing
{
    /// <summary>
    /// Base of the providers that share a track on a service: the shared page of the track and the
    /// messages that go with it, in the current language.
    /// </summary>
    public abstract class SharingProviderBase : ISocialSharingProvider
    {
        #region Constants

        /// <summary>
        /// Placeholders: service, artist, track.
        /// </summary>
        private const string SharingUrlFormat = "http://www.musicshare.example/share/?service={0}&artist={1}&track={2}";

        /// <summary>
        /// Resource names msgFacebookShareMessage1 to 5; each text takes {0} = track, {1} = artist.
        /// </summary>
        private const string MessageKeyFormat = "msgFacebookShareMessage{0}";
        private const int MessagesCount = 5;

        #endregion

        #region Fields

        private readonly IApplicationContext _applicationContext;
        private int _messageNumber;

        #endregion

        #region Constructors

        /// <summary>
        /// A provider whose texts come from the context's translations.
        /// </summary>
        protected SharingProviderBase(IApplicationContext applicationContext)
        {
            if (applicationContext == null)
            {
                throw new ArgumentNullException("applicationContext");
            }

            _applicationContext = applicationContext;
        }

        #endregion

        #region ISocialSharingProvider Members

        /// <summary>
        /// The link or text that shares the track on the service.
        /// </summary>
        public abstract string GetText(string artistName, string trackName);

        #endregion

        #region Protected methods

        /// <summary>
        /// The address of the shared page of the track, naming the service it was shared on.
        /// </summary>
        protected string GetSharingUrl(string service, string artistName, string trackName)
        {
            return string.Format(SharingUrlFormat, Uri.EscapeDataString(service), Uri.EscapeDataString(artistName), Uri.EscapeDataString(trackName));
        }

        /// <summary>
        /// The next of the sharing messages, one after the other, filled with the track and artist.
        /// </summary>
        protected string GetNextMessage(string artistName, string trackName)
        {
            _messageNumber = _messageNumber % MessagesCount + 1;
            var format = (string)_applicationContext.GlobalContext.TranslationManager.Translate(string.Format(MessageKeyFormat, _messageNumber));
            return string.Format(format, trackName, artistName);
        }

        #endregion
    }
}
