// Stands in for the BASS_AAC add-on of BASS.NET: AAC streams (in MP4 or ADTS) read and decoded
// with Debian's ffprobe and ffmpeg.
using System;

namespace Un4seen.Bass.AddOn.Aac
{
    /// <summary>
    /// The BASS_AAC functions the project calls.
    /// </summary>
    public static class BassAac
    {
        #region Fields

        private const string AacCodec = "aac";

        #endregion

        #region Methods

        /// <summary>
        /// Loads the add-on; the stand-in needs nothing loaded.
        /// </summary>
        public static bool LoadMe()
        {
            return true;
        }

        /// <summary>
        /// Opens a stream on an AAC file; 0 on error. Offset and length are not used (callers pass 0).
        /// </summary>
        public static int BASS_AAC_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            return Bass.CreateStream(flags, () => Channel.Open(file, flags, AacCodec));
        }

        /// <summary>
        /// Opens a stream on an AAC URL, downloaded through WebRequest; 0 on error. The offset is
        /// not used (callers pass 0).
        /// </summary>
        public static int BASS_AAC_StreamCreateURL(string url, int offset, BASSFlag flags, DOWNLOADPROC proc, IntPtr user)
        {
            return Bass.CreateStream(flags, () => Channel.OpenUrl(url, flags, proc, user, Bass.NetTimeout, AacCodec));
        }

        #endregion
    }
}
