namespace SolraVio.Downloader.Logic.Search
{
    /// <summary>
    /// Builds the request text from one parameter, matching the shape the web helper expects.
    /// </summary>
    public interface IRequestGenerator
    {
        /// <summary>
        /// works as IWebHelper.GetWebSource() delegate
        /// </summary>
        /// <returns>request as string</returns>
        string GenerateRequest(string parameter);
    }
}
