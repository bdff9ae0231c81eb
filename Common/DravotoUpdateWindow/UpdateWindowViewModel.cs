using System;
using System.Globalization;
using SolraVio.Miscellaneous.Tools;

namespace Common.DravotoUpdateWindow
{
    /// <summary>
    /// The update window's view model: records when it was shown and passes the update click on.
    /// </summary>
    public class UpdateWindowViewModel
    {
        #region Fields

        private readonly RegistrySettings _settings;
        private readonly UpdateWindowModel _model;
        private readonly ITimeProvider _timeProvider;

        #endregion

        public UpdateWindowViewModel(RegistrySettings settings, UpdateWindowModel model, ITimeProvider timeProvider)
        {
            _settings = settings;
            _model = model;
            _timeProvider = timeProvider;
        }

        #region Events

        /// <summary>
        /// Raised when the user clicked the update button, before the update starts.
        /// </summary>
        public event EventHandler UpdateButtonClicked;

        #endregion

        #region Methods

        /// <summary>
        /// Whether the window is to be shown now.
        /// </summary>
        public bool NeedToShow()
        {
            return _model.NeedToShow();
        }

        /// <summary>
        /// The window was shown: keeps the time and reports it.
        /// </summary>
        public void Shown()
        {
            _settings.SetValue(UpdateWindowModel.ShownValue, _timeProvider.Now.ToString("o", CultureInfo.InvariantCulture));
            _model.Shown();
        }

        /// <summary>
        /// The update button was clicked.
        /// </summary>
        public void Update()
        {
            EventsHelper.Raise(UpdateButtonClicked, this, EventArgs.Empty);
            _model.Update();
        }

        #endregion
    }
}
