using System;

namespace Common.Advertising.Pages.ViewModel
{
    /// <summary>
    /// A page of the advertising area of the main window.
    /// </summary>
    public interface IAdvertisingPage
    {
        /// <summary>
        /// Whether the page has something to show now.
        /// </summary>
        bool NeedToShow();

        /// <summary>
        /// The page becomes the one shown.
        /// </summary>
        void Show();

        /// <summary>
        /// The page stops being the one shown.
        /// </summary>
        void UnShow();

        /// <summary>
        /// Raised when what the page has to show changed.
        /// </summary>
        event EventHandler UpdateAdvertising;
    }
}
