namespace SolraVio.Downloader.YoutubeContentSearcher.Entries
{
    /// <summary>
    /// A reference entry (such as an iTunes preview) that candidate videos are measured against.
    /// </summary>
    public interface IStandardEntry : IEntry
    {
    }
}
