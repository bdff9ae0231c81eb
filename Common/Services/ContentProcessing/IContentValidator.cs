namespace Common.Services.ContentProcessing
{
    /// <summary>
    /// Tells whether a content can be used.
    /// </summary>
    public interface IContentValidator
    {
        /// <summary>
        /// True when the content can be used.
        /// </summary>
        bool IsValid(string content);
    }
}
