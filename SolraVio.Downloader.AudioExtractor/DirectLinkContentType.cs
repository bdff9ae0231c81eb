namespace SolraVio.Downloader.AudioExtractor
{
    /// <summary>
    /// What a direct media link holds.
    /// </summary>
    public enum DirectLinkContentType
    {
        Unknown,
        AudioOnly,
        VideoAndAudio
    }
}
