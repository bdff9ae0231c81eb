namespace Common.Services.ContentProcessing
{
    /// <summary>
    /// Gets a text content from somewhere.
    /// </summary>
    public interface IContentRetriever
    {
        /// <summary>
        /// The content, or null when it cannot be had.
        /// </summary>
        string GetContent();
    }
}
