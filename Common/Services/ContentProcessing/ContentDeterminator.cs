namespace Common.Services.ContentProcessing
{
    /// <summary>
    /// Chooses between a remote content and a local fallback.
    /// </summary>
    public class ContentDeterminator
    {
        #region Fields

        private readonly IContentRetriever _remoteRetriever;
        private readonly IContentRetriever _localRetriever;
        private readonly IContentValidator _validator;

        #endregion

        public ContentDeterminator(IContentRetriever remoteRetriever, IContentRetriever localRetriever, IContentValidator validator)
        {
            _remoteRetriever = remoteRetriever;
            _localRetriever = localRetriever;
            _validator = validator;
        }

        /// <summary>
        /// The remote content when it validates, else the local one.
        /// </summary>
        public string GetContent()
        {
            var remote = _remoteRetriever.GetContent();
            return _validator.IsValid(remote) ? remote : _localRetriever.GetContent();
        }
    }
}
