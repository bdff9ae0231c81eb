namespace SolraVio.Downloader.AudioExtractor
{
    /// <summary>
    /// One entry of an stsc table: from FirstChunk (1-based) on, each chunk holds SamplesCount
    /// samples of the description DescriptionId.
    /// </summary>
    public struct SampleToChunk
    {
        public uint FirstChunk;

        public uint SamplesCount;

        public uint DescriptionId;
    }
}
