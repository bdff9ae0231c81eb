using System.Diagnostics;

namespace SolraVio.Downloader.Infrastructure.Abstract
{
    /// <summary>
    /// Starts external programs.
    /// </summary>
    public interface IProcessInfrastructure
    {
        #region Methods

        /// <summary>
        /// Starts the program the start info names; the caller disposes the process.
        /// </summary>
        Process Start(ProcessStartInfo startInfo);

        #endregion
    }
}
