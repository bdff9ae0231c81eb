/*
 * Starts an external program from the given start settings and returns its Process, behind the
 * IProcessInfrastructure interface.
 */
using System.Diagnostics;
using SolraVio.Downloader.Infrastructure.Abstract;

namespace SolraVio.Downloader.Infrastructure.Implementation
{
    /// <summary>
    /// Starts programs with Process.Start.
    /// </summary>
    public class ProcessInfrastructure : IProcessInfrastructure
    {
        #region Methods

        public Process Start(ProcessStartInfo startInfo)
        {
            // Process.Start returns null when no new process is started, so callers must allow for
            // it.
            return Process.Start(startInfo);
        }

        #endregion
    }
}
