// Stand-in for the signature decipher of the outside Toolbox library (Toolbox.DecipherExtractor).
// The stand-in watch page (stubs/WebServices) serves signatures that need no deciphering, so this
// stand-in hands the signature back as it is.
namespace Toolbox.DecipherExtractor
{
    /// <summary>
    /// The signature deciphers.
    /// </summary>
    public static class SignatureDeciphers
    {
        /// <summary>
        /// Deciphers the signature of a media link.
        /// </summary>
        public class UltimateDecipher
        {
            /// <summary>
            /// The deciphered signature: the stand-in's signatures are plain, so it is the given one.
            /// </summary>
            public string Decipher(string signature)
            {
                return signature;
            }
        }
    }
}
