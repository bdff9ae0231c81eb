using System;
using System.Globalization;
using GAnalytics.GAnalytics;
using GAnalytics.Parameters.Events;

namespace Common.DravotoUpdateWindow
{
    /// <summary>
    /// Decides whether the update window is shown and hands the update to the updater. The window
    /// is offered from the day the product settings name in Start_Product_Update (yyyy-MM-dd), once
    /// from that day on, and not on the start right after an installation the updater began.
    /// </summary>
    public class UpdateWindowModel
    {
        #region Constants

        internal const string ShownValue = "UpdateWindowShown";

        #endregion

        #region Fields

        private readonly string _startProductUpdate;
        private readonly RegistrySettings _settings;
        private readonly ITimeProvider _timeProvider;
        private readonly IUpdater _updater;
        private readonly NotificationAfterInstallationDetector _detector;
        private readonly ApplicationSettings _applicationSettings;
        private readonly AnalyticsCollectorBase _analyticsCollector;

        #endregion

        #region Constructors

        public UpdateWindowModel(string startProductUpdate, RegistrySettings settings, ITimeProvider timeProvider,
            IUpdater updater, NotificationAfterInstallationDetector detector, ApplicationSettings applicationSettings,
            AnalyticsCollectorBase analyticsCollector)
        {
            _startProductUpdate = startProductUpdate;
            _settings = settings;
            _timeProvider = timeProvider;
            _updater = updater;
            _detector = detector;
            _applicationSettings = applicationSettings;
            _analyticsCollector = analyticsCollector;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Whether the window is to be shown now.
        /// </summary>
        public bool NeedToShow()
        {
            if (_detector.IsAfterInstallation())
            {
                return false;
            }
            DateTime start;
            if (!DateTime.TryParseExact(_startProductUpdate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out start)
                || _timeProvider.Now < start)
            {
                return false;
            }
            DateTime shown;
            return !DateTime.TryParse(_settings.GetValue(ShownValue), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out shown)
                   || shown < start;
        }

        /// <summary>
        /// Reports that the window was shown.
        /// </summary>
        public void Shown()
        {
            _analyticsCollector.Send(new EventHit("UpdateWindow", "Shown", _applicationSettings.Version));
        }

        /// <summary>
        /// Reports the click and starts the update.
        /// </summary>
        public void Update()
        {
            _analyticsCollector.Send(new EventHit("UpdateWindow", "UpdateClicked", _applicationSettings.Version));
            _updater.Update();
        }

        #endregion
    }
}
