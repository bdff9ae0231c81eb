// Stands in for the tag description of BASS.NET's tags add-on, as far as the project reads it.
namespace Un4seen.Bass.AddOn.Tags
{
    /// <summary>
    /// What is known of an audio file.
    /// </summary>
    public sealed class TAG_INFO
    {
        /// <summary>
        /// The file the tags were read from.
        /// </summary>
        public string filename;

        /// <summary>
        /// The playing time in seconds.
        /// </summary>
        public double duration;
    }
}
