/*
 * Bundles a process part and a network part into one IInfrastructure, so searchers and
 * fingerprinting reach both through one object.
 */
using SolraVio.Downloader.Infrastructure.Abstract;

namespace SolraVio.Downloader.Infrastructure.Implementation
{
    /// <summary>
    /// Holds the process and network parts it is given.
    /// </summary>
    public class Infrastructure : IInfrastructure
    {
        #region Constructors

        /// <summary>
        /// Neither argument is checked; a null given here comes back from its property.
        /// </summary>
        public Infrastructure(IProcessInfrastructure processInfrastructure, INetworkInfrastructure networkInfrastructure)
        {
            ProcessInfrastructure = processInfrastructure;
            NetworkInfrastructure = networkInfrastructure;
        }

        #endregion

        #region Properties

        public IProcessInfrastructure ProcessInfrastructure { get; private set; }

        public INetworkInfrastructure NetworkInfrastructure { get; private set; }

        #endregion
    }
}
