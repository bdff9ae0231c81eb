namespace SolraVio.Downloader.YoutubeContentSearcher
{
    public interface IYoutubeApiRequester
    {
        #region Methods

        /// <summary>
        /// Get request result from the YouTube.
        /// </summary>
        string GetSearchResult(string request);

        #endregion
    }
}
