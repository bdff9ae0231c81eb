/*
 * Builds and holds the five contexts the UI works through, all created in the constructor. The
 * order matters: the download context reads GlobalContext through this object while it is being
 * built, playback takes the download context's load controller, and history takes the download
 * context itself. Disposal releases only the playback context.
 */
using System;

namespace SolraVio.Downloader.UI.Contexts.Default
{
    internal class DefaultApplicationContext : IApplicationContext
    {
        #region Constructors
        public DefaultApplicationContext()
        {
            InitializeContext();
        }
        #endregion

        #region Implementation of IApplicationContext
        public IGlobalContext GlobalContext { get; private set; }
        public ISearchContext SearchContext { get; private set; }
        public IDownloadContext DownloadContext { get; private set; }
        public IPlaybackContext PlaybackContext { get; private set; }
        public IHistoryContext HistoryContext { get; private set; }
        #endregion

        #region Methods
        /// <summary>
        /// GlobalContext must be assigned first, because DefaultDownloadContext reads
        /// GlobalContext.SystemSettings during its own construction.
        /// </summary>
        private void InitializeContext()
        {
            GlobalContext = new DefaultGlobalContext();
            SearchContext = new DefaultSearchContext(this);
            DownloadContext = new DefaultDownloadContext(this);
            PlaybackContext = new DefaultPlaybackContext(DownloadContext.ContentLoadController);
            HistoryContext = new DefaultHistoryContext(DownloadContext);
        }
        #endregion

        #region Implementation of IDisposable
        public void Dispose()
        {
            // A second Dispose finds PlaybackContext null and skips it.
            if (PlaybackContext != null)
            {
                PlaybackContext.Dispose();
                PlaybackContext = null;
            }

            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
