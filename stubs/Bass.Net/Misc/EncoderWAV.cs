// Stands in for BASS.NET's WAV encoder: the stream's data is written as a 16-bit PCM WAV file.
using System.IO;

namespace Un4seen.Bass.Misc
{
    /// <summary>
    /// Writes a stream to a WAV file.
    /// </summary>
    public sealed class EncoderWAV : BaseEncoder
    {
        #region Constructor

        /// <summary>
        /// Creates a WAV encoder for a stream handle (0 when EncodeFile opens the input file).
        /// </summary>
        public EncoderWAV(int channel) : base(channel)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates OutputFile.
        /// </summary>
        protected override Stream OpenTarget()
        {
            return File.Create(OutputFile);
        }

        /// <summary>
        /// Writes the real lengths into the header and closes the file.
        /// </summary>
        protected override bool CloseTarget(Stream target)
        {
            target.Position = 0;
            WriteWaveHeader(target, (uint)DataLength);
            target.Close();
            return true;
        }

        #endregion
    }
}
