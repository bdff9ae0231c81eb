using System.IO;

namespace SolraVio.Downloader.AudioExtractor
{
    /// <summary>
    /// Pulls the audio of an MP4 into an M4A stream.
    /// </summary>
    public interface IMp4AudioExtractor
    {
        /// <summary>
        /// Writes the audio of the MP4 at sourceUri to destination.
        /// </summary>
        void Extract(string sourceUri, Stream destination);
    }
}
