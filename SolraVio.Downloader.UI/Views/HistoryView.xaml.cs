/*
 * Code-behind for the history list and its popup.
 */
using SolraVio.Downloader.UI.ViewModels;
using GoCartMonad;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SolraVio.Downloader.UI.Views
{
	public partial class HistoryView : UserControl
	{
		public HistoryView()
		{
			InitializeComponent();
		}

		private void Popup_OnOpened(object sender, EventArgs e)
		{
			// While the popup is open, the toggle button ignores clicks, so a click on it closes
			// the popup without toggling it again.
			ToggleButton.IsHitTestVisible = false;
		}

		private void Popup_OnClosed(object sender, EventArgs e)
		{
			ToggleButton.IsHitTestVisible = true;
		}

		private void EventSetter_OnHandler(object sender, MouseButtonEventArgs e)
		{
			// Opens the download folder only when the sender is a FrameworkElement whose
			// DataContext is a TrackDownloadViewModel; otherwise nothing happens.
			var pop = new Maybe<FrameworkElement>(sender as FrameworkElement);
			var result = pop.With(frameworkElement => frameworkElement.DataContext as TrackDownloadViewModel);
			result.Do(model => { model.OpenFolder.Execute(null); });
		}
	}
}
