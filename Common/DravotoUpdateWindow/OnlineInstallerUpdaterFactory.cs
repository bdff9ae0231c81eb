/*
 * Keeps the detector, runner and shutdown it is given and builds an OnlineInstallerUpdater from
 * them on each CreateInstance call, so every updater it makes shares those same three objects.
 */
using Common.Services;

namespace Common.DravotoUpdateWindow
{
    /// <summary>
    /// Makes the online-installer updater.
    /// </summary>
    public class OnlineInstallerUpdaterFactory
    {
        #region Fields

        private readonly NotificationAfterInstallationDetector _detector;
        private readonly OnlineInstallerRunner _runner;
        private readonly IApplicationShutdown _shutdown;

        #endregion

        public OnlineInstallerUpdaterFactory(NotificationAfterInstallationDetector detector, OnlineInstallerRunner runner,
            IApplicationShutdown shutdown)
        {
            _detector = detector;
            _runner = runner;
            _shutdown = shutdown;
        }

        /// <summary>
        /// A new updater.
        /// </summary>
        public IUpdater CreateInstance()
        {
            // Each call makes a new updater, but all of them record to the same detector and run
            // the same runner.
            return new OnlineInstallerUpdater(_detector, _runner, _shutdown);
        }
    }
}
