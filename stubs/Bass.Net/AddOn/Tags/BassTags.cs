// Stands in for BASS.NET's tags add-on class: a file's length is read by opening it as a decoding
// stream (Debian's ffprobe).
namespace Un4seen.Bass.AddOn.Tags
{
    /// <summary>
    /// The tag functions the project calls.
    /// </summary>
    public static class BassTags
    {
        #region Methods

        /// <summary>
        /// Reads what is known of a file; null if it can't be opened.
        /// </summary>
        public static TAG_INFO BASS_TAG_GetFromFile(string file)
        {
            int stream = Bass.BASS_StreamCreateFile(file, 0, 0, BASSFlag.BASS_STREAM_DECODE);
            if (stream == 0)
            {
                return null;
            }
            var info = new TAG_INFO { filename = file, duration = Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream)) };
            Bass.BASS_StreamFree(stream);
            return info;
        }

        #endregion
    }
}
