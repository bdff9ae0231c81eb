// Stands in for the BASS.NET channel description that BASS_ChannelGetInfo returns.
namespace Un4seen.Bass
{
    /// <summary>
    /// The sample format of a channel.
    /// </summary>
    public sealed class BASS_CHANNELINFO
    {
        /// <summary>
        /// Sample rate in Hz.
        /// </summary>
        public int freq;

        /// <summary>
        /// Number of channels.
        /// </summary>
        public int chans;

        /// <summary>
        /// The flags the stream was created with.
        /// </summary>
        public BASSFlag flags;

        /// <summary>
        /// The file the stream reads.
        /// </summary>
        public string filename;
    }
}
