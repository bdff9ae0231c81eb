namespace SolraVio.Downloader.Infrastructure.Abstract
{
    /// <summary>
    /// The outside world the searchers and fingerprinting reach: processes and the network.
    /// </summary>
    public interface IInfrastructure
    {
        #region Properties

        /// <summary>
        /// Starts external programs.
        /// </summary>
        IProcessInfrastructure ProcessInfrastructure { get; }

        /// <summary>
        /// Creates web requests.
        /// </summary>
        INetworkInfrastructure NetworkInfrastructure { get; }

        #endregion
    }
}
