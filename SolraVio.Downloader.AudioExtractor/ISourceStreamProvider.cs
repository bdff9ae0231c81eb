using System.IO;

namespace SolraVio.Downloader.AudioExtractor
{
    /// <summary>
    /// Opens the source of an extraction.
    /// </summary>
    public interface ISourceStreamProvider
    {
        /// <summary>
        /// A readable, seekable stream with a Length over the source; the caller disposes it.
        /// </summary>
        Stream Create(string sourceUri);
    }
}
