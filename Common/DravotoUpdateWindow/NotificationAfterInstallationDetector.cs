namespace Common.DravotoUpdateWindow
{
    /// <summary>
    /// Remembers that the updater started an installation, so the next start of the application
    /// knows it comes right after one.
    /// </summary>
    public class NotificationAfterInstallationDetector
    {
        #region Constants

        private const string InstallationStartedValue = "InstallationStarted";

        #endregion

        private readonly RegistrySettings _settings;

        public NotificationAfterInstallationDetector(RegistrySettings settings)
        {
            _settings = settings;
        }

        #region Methods

        /// <summary>
        /// Records that an installation was started.
        /// </summary>
        public void InstallationStarted()
        {
            _settings.SetValue(InstallationStartedValue, "1");
        }

        /// <summary>
        /// True once after a recorded installation start; the record is then cleared.
        /// </summary>
        public bool IsAfterInstallation()
        {
            if (_settings.GetValue(InstallationStartedValue) == null)
            {
                return false;
            }
            _settings.SetValue(InstallationStartedValue, null);
            return true;
        }

        #endregion
    }
}
