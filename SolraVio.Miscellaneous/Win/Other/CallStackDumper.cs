using System;
using System.IO;
using NLog;

namespace SolraVio.Miscellaneous.Win.Other
{
    /// <summary>
    /// Writes the exception that ends the program to a file in the user's application data.
    /// </summary>
    public static class CallStackDumper
    {
        #region Methods

        /// <summary>
        /// Creates the folder (a path under the local application data, '\' separated) and returns
        /// the dump file of this run of the UI in it.
        /// </summary>
        public static string CreateCallStackVariableForUi(string directory)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                directory.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, string.Format("CallStack_UI_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now));
        }

        /// <summary>
        /// Appends the time, the program version and the exception with its call stack to the
        /// file, and logs them as fatal.
        /// </summary>
        public static void Dump(Exception exception, string file, string version, Logger logger)
        {
            var text = string.Format("{0:u} version {1}{2}{3}{2}", DateTime.Now, version, Environment.NewLine,
                exception != null ? exception.ToString() : "Unknown exception" + Environment.NewLine + Environment.StackTrace);
            if (logger != null)
            {
                logger.Fatal(text);
            }
            File.AppendAllText(file, text);
        }

        #endregion
    }
}
