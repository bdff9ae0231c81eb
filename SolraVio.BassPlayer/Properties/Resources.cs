namespace SolraVio.BassPlayer.Properties
{
    /// <summary>
    /// Texts of the player.
    /// </summary>
    public static class Resources
    {
        #region Properties

        /// <summary>
        /// The file extensions (with their dots, separated by '|') of the audio the player decodes.
        /// </summary>
        public static string iWillPlayExtensions
        {
            get { return ".mp3|.mp2|.mp1|.ogg|.oga|.opus|.wav|.aif|.aiff|.flac|.m4a|.m4b|.aac|.mp4|.wma|.ape|.wv|.mpc|.ac3"; }
        }

        #endregion
    }
}
