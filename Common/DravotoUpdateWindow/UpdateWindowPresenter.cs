using System.Windows;

namespace Common.DravotoUpdateWindow
{
    /// <summary>
    /// Shows the update window when its view model says so.
    /// </summary>
    public class UpdateWindowPresenter
    {
        private readonly UpdateWindowViewModel _viewModel;
        private UpdateWindowView _view;

        public UpdateWindowPresenter(UpdateWindowViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        /// <summary>
        /// Shows the window over the owner, if it is to be shown now.
        /// </summary>
        public void Show(Window owner)
        {
            if (!_viewModel.NeedToShow())
            {
                return;
            }
            _view = new UpdateWindowView { Owner = owner, DataContext = _viewModel };
            _view.Show();
            _viewModel.Shown();
        }

        /// <summary>
        /// Closes the window if it is open.
        /// </summary>
        public void Close()
        {
            if (_view != null)
            {
                _view.Close();
                _view = null;
            }
        }
    }
}
