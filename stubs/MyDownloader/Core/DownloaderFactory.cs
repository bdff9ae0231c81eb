// Stand-in for the MyDownloader library: chooses the downloader by the content's ProviderId.
using System;
using System.Collections.Generic;
using SolraVio.Downloader.PluginCommons;

namespace MyDownloader.Core
{
    /// <summary>
    /// Makes downloaders through one function per content provider (keyed by ProviderId).
    /// </summary>
    public class DownloaderFactory : IDownloaderFactory
    {
        #region Fields

        private readonly Dictionary<string, Func<Download, IContentDownloader>> _factories;

        #endregion

        #region Constructors

        /// <summary>
        /// Takes the downloader functions keyed by ProviderId.
        /// </summary>
        public DownloaderFactory(Dictionary<string, Func<Download, IContentDownloader>> factories)
        {
            _factories = factories;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The downloader of the content's provider; NotSupportedException for an unknown provider.
        /// </summary>
        public IContentDownloader Create(Download download)
        {
            Func<Download, IContentDownloader> factory;
            string providerId = Convert.ToString(download.Info.ProviderId);
            if (providerId == null || !_factories.TryGetValue(providerId, out factory))
            {
                throw new NotSupportedException("No downloader for provider " + providerId);
            }

            return factory(download);
        }

        #endregion
    }
}
