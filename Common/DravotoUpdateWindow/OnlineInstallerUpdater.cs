using Common.Services;

namespace Common.DravotoUpdateWindow
{
    /// <summary>
    /// Updates through the online installer: once it runs, records the installation and shuts the
    /// application down so the installer can replace it.
    /// </summary>
    public class OnlineInstallerUpdater : IUpdater
    {
        #region Fields

        private readonly NotificationAfterInstallationDetector _detector;
        private readonly OnlineInstallerRunner _runner;
        private readonly IApplicationShutdown _shutdown;

        #endregion

        public OnlineInstallerUpdater(NotificationAfterInstallationDetector detector, OnlineInstallerRunner runner,
            IApplicationShutdown shutdown)
        {
            _detector = detector;
            _runner = runner;
            _shutdown = shutdown;
        }

        /// <summary>
        /// Runs the installer; when it started, records it and shuts down.
        /// </summary>
        public void Update()
        {
            if (_runner.Run())
            {
                _detector.InstallationStarted();
                _shutdown.Execute();
            }
        }
    }
}
