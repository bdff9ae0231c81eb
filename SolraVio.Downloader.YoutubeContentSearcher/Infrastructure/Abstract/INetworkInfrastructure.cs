namespace SolraVio.Downloader.Infrastructure.Abstract
{
    /// <summary>
    /// Creates web requests.
    /// </summary>
    public interface INetworkInfrastructure
    {
        #region Methods

        /// <summary>
        /// A request for the given address.
        /// </summary>
        IHttpWebRequest Create(string url);

        #endregion
    }
}
