// Stands in for BASS.NET's LAME encoder: Debian's lame, fed the stream's data on its standard
// input, writes the MP3 file.
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Un4seen.Bass.Misc
{
    /// <summary>
    /// Encodes a stream to MP3 with lame.
    /// </summary>
    public sealed class EncoderLAME : BaseEncoder
    {
        #region Fields

        private Process _lame;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates an MP3 encoder for a stream handle.
        /// </summary>
        public EncoderLAME(int channel) : base(channel)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Whether only the custom options are given to lame. The wrapper's own defaults are lame's
        /// defaults, so lame gets the custom options either way.
        /// </summary>
        public bool LAME_UseCustomOptionsOnly { get; set; }

        /// <summary>
        /// Options given to lame.
        /// </summary>
        public string LAME_CustomOptions { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Starts lame reading standard input and writing OutputFile.
        /// </summary>
        protected override Stream OpenTarget()
        {
            // "--priority n" sets the process priority of lame.exe on Windows; Debian's lame has
            // no such option, so it is left out.
            string options = Regex.Replace(LAME_CustomOptions ?? string.Empty, @"--priority\s+\d+", string.Empty);
            _lame = Channel.StartTool("lame", options + " - " + (OutputFile == null ? "-" : Channel.Quote(OutputFile)), true);
            _lame.OutputDataReceived += (sender, e) => { };
            _lame.ErrorDataReceived += (sender, e) => { };
            _lame.BeginOutputReadLine();
            _lame.BeginErrorReadLine();
            return _lame.StandardInput.BaseStream;
        }

        /// <summary>
        /// Ends lame's input and waits for it to finish the file.
        /// </summary>
        protected override bool CloseTarget(Stream target)
        {
            try
            {
                target.Close();
            }
            finally
            {
                _lame.WaitForExit();
            }
            bool result = _lame.ExitCode == 0;
            _lame.Dispose();
            _lame = null;
            return result;
        }

        #endregion
    }
}
