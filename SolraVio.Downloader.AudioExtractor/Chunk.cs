/*
 * One contiguous range: source offset, destination offset and byte size.
 */
namespace SolraVio.Downloader.AudioExtractor
{
    public struct Chunk
    {
        public long Position { get; set; }

        public long DestinationRelativePosition { get; set; }

        public long Size { get; set; }
    }
}
