using System.IO;
using System.Linq;

namespace SolraVio.Miscellaneous.Tools
{
    /// <summary>
    /// File name helpers.
    /// </summary>
    public static class FilenameOperations
    {
        #region Fields

        private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars()
            .Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' })
            .Concat(Enumerable.Range(0, 32).Select(c => (char)c))
            .Distinct().ToArray();

        #endregion

        #region Methods

        /// <summary>
        /// A file name that can be created on Windows and here: each character a file name can't
        /// hold becomes '_', and trailing dots and spaces go. "AC/DC: Live?.mp3" gives
        /// "AC_DC_ Live_.mp3".
        /// </summary>
        public static string ValidateFileName(string fileName)
        {
            var chars = fileName.Select(c => InvalidChars.Contains(c) ? '_' : c).ToArray();
            return new string(chars).TrimEnd('.', ' ');
        }

        #endregion
    }
}
