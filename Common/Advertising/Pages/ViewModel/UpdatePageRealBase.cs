using System;
using System.ComponentModel;
using System.Globalization;
using Common.DravotoUpdateWindow;
using FmUpdater;
using GAnalytics.GAnalytics;
using GAnalytics.Parameters.Events;
using SolraVio.Miscellaneous.Tools;

namespace Common.Advertising.Pages.ViewModel
{
    /// <summary>
    /// The page that offers a newer version: it asks for one in the background and wants to be
    /// shown once one is out.
    /// </summary>
    public class UpdatePageRealBase : IAdvertisingPage
    {
        #region Fields

        private readonly IUpdateStatisticsSender _statisticsSender;
        private readonly ApplicationSettings _applicationSettings;
        private readonly AnalyticsCollectorBase _analyticsCollector;
        private UpdateStatus _updateStatus = UpdateStatus.None;

        #endregion

        #region Constructors

        public UpdatePageRealBase(IUpdateStatisticsSender statisticsSender, ApplicationSettings applicationSettings,
            AnalyticsCollectorBase analyticsCollector)
        {
            _statisticsSender = statisticsSender;
            _applicationSettings = applicationSettings;
            _analyticsCollector = analyticsCollector;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Brings the newer version when the user asks for it.
        /// </summary>
        public IUpdater Updater { get; set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised when the check found a newer version.
        /// </summary>
        public event EventHandler UpdateAdvertising;

        #endregion

        #region Methods

        /// <summary>
        /// Whether a newer version was found.
        /// </summary>
        public virtual bool NeedToShow()
        {
            return _updateStatus == UpdateStatus.Show;
        }

        /// <summary>
        /// Checks for a newer version in the background, for the current UI culture; when one is
        /// found, UpdateAdvertising is raised on the starting thread's synchronization context.
        /// </summary>
        public virtual void StartUpdateCheck()
        {
            var culture = CultureInfo.CurrentUICulture;
            var worker = new BackgroundWorker();
            worker.DoWork += (sender, args) => args.Result = GetUpdateStatus(culture);
            worker.RunWorkerCompleted += (sender, args) =>
            {
                if (args.Error == null && (UpdateStatus)args.Result == UpdateStatus.Show)
                {
                    _updateStatus = UpdateStatus.Show;
                    OnUpdateAdvertising();
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// The page is shown: counts the showing of the offer and reports it.
        /// </summary>
        public virtual void Show()
        {
            _applicationSettings.UpdateCount++;
            _analyticsCollector.Send(new EventHit("Update", "Shown", "Show count: " + _applicationSettings.UpdateCount));
        }

        /// <summary>
        /// The update button was clicked: reports it with the show count and starts the update.
        /// </summary>
        public void Update()
        {
            _statisticsSender.SendEventUpdateClickedWhenShowCount(_applicationSettings.UpdateCount);
            Updater.Update();
        }

        /// <summary>
        /// The page is hidden; nothing to undo.
        /// </summary>
        public virtual void UnShow()
        {
        }

        /// <summary>
        /// Whether a newer version is out for the given culture; the base knows no application and
        /// finds none.
        /// </summary>
        protected virtual UpdateStatus GetUpdateStatus(CultureInfo culture)
        {
            return UpdateStatus.None;
        }

        protected void OnUpdateAdvertising()
        {
            EventsHelper.Raise(UpdateAdvertising, this, EventArgs.Empty);
        }

        #endregion
    }
}
