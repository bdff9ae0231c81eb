using System;
using System.Globalization;
using System.IO;

namespace Common.Statistics
{
    /// <summary>
    /// A local log of the application's starts and exits, one line each, in
    /// %LOCALAPPDATA%\Dravoto\statistics.log.
    /// </summary>
    public static class StatisticLog
    {
        #region Fields

        private static readonly object _lock = new object();
        private static readonly string _logFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dravoto", "statistics.log");

        #endregion

        #region Methods

        /// <summary>
        /// Logs the start of the application with the given id.
        /// </summary>
        public static void LogApplicationStart(Guid applicationId)
        {
            Write("Start " + applicationId);
        }

        /// <summary>
        /// Logs the exit of the application, and whether it crashed.
        /// </summary>
        public static void LogApplicationExit(bool crashed)
        {
            Write(crashed ? "Crash" : "Exit");
        }

        private static void Write(string text)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logFile));
                File.AppendAllText(_logFile, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine);
            }
        }

        #endregion
    }
}
