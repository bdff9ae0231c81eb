/*
 * Closes the application by forwarding Execute to the WPF Application given at construction, so
 * callers can shut down through IApplicationShutdown.
 */
using System.Windows;
using Common.Services;

namespace SolraVio.Downloader.UI.Tools
{
    internal class QuickFYBShutdown : IApplicationShutdown
    {
        private readonly Application _application;

        public QuickFYBShutdown(Application application)
        {
            _application = application;
        }

        #region Implementation of IApplicationShutdown

        public void Execute()
        {
            _application.Shutdown();
        }

        #endregion
    }
}
