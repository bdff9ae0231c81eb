// Stands in for the BASS.NET registration class: it keeps the registration the program gives.
namespace Un4seen.Bass
{
    /// <summary>
    /// Registration and behaviour switches of the wrapper.
    /// </summary>
    public static class BassNet
    {
        #region Properties

        /// <summary>
        /// The registered e-mail address.
        /// </summary>
        internal static string Email { get; private set; }

        /// <summary>
        /// Whether strings without a known encoding are read as Latin-1.
        /// </summary>
        public static bool UseBrokenLatin1Behavior { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Registers the wrapper to an e-mail address with its key.
        /// </summary>
        public static void Registration(string eMail, string registrationKey)
        {
            Email = eMail;
        }

        #endregion
    }
}
