using System;
using System.ComponentModel;
using System.Linq;
using Common.Advertising.Pages.ViewModel;
using SolraVio.Miscellaneous.Tools;

namespace Common.Advertising.ViewModel
{
    /// <summary>
    /// The advertising area of the main window: shows the first of its pages that needs showing.
    /// </summary>
    public class AdvertisingMainPageViewModel : INotifyPropertyChanged
    {
        #region Fields

        private readonly IAdvertisingPage[] _pages;
        private IAdvertisingPage _currentPage;

        #endregion

        #region Constructors

        /// <summary>
        /// The pages in order of precedence; a change in any of them raises UpdateAdvertising.
        /// </summary>
        public AdvertisingMainPageViewModel(IAdvertisingPage[] pages)
        {
            _pages = pages;
            foreach (var page in _pages)
            {
                page.UpdateAdvertising += (sender, args) => EventsHelper.Raise(UpdateAdvertising, this, EventArgs.Empty);
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised when a page's content changed.
        /// </summary>
        public event EventHandler UpdateAdvertising;

        /// <summary>
        /// Raised when the page shown changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties

        /// <summary>
        /// The page shown, or null when no page needs showing.
        /// </summary>
        public IAdvertisingPage CurrentPage
        {
            get { return _currentPage; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Shows the first page that needs showing, hiding the one shown before.
        /// </summary>
        public void Show()
        {
            var page = _pages.FirstOrDefault(p => p.NeedToShow());
            if (page == _currentPage)
            {
                return;
            }
            if (_currentPage != null)
            {
                _currentPage.UnShow();
            }
            _currentPage = page;
            if (_currentPage != null)
            {
                _currentPage.Show();
            }
            EventsHelper.Raise(PropertyChanged, this, new PropertyChangedEventArgs("CurrentPage"));
        }

        #endregion
    }
}
