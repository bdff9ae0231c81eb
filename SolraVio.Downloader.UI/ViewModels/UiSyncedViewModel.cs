using System;
using System.ComponentModel;
using SolraVio.Downloader.UI.Contexts;

namespace SolraVio.Downloader.UI.ViewModels
{
	/// <summary>
	/// Provides a "NotifyPropertyChanged" function that raises the PropertyChanged event on the UI thread.
	/// </summary>
	public class UiSyncedViewModel : INotifyPropertyChanged
	{

		/// <summary>
		/// Rejects a null dispatcher up front so NotifyPropertyChanged can use it without checking.
		/// </summary>
		public UiSyncedViewModel(IDispatcher uiThreadDispather)
		{
			if (uiThreadDispather == null)
			{
				throw new ArgumentNullException("uiThreadDispather");
			}

			UiThreadDispatcher = uiThreadDispather;
		}

		/// <summary>
		/// <see cref="INotifyPropertyChanged.PropertyChanged"/>
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		protected IDispatcher UiThreadDispatcher { get; private set; }

		/// <summary>
		/// Dispatches the PropertyChanged event.
		/// </summary>
		/// <param name="propertyName">The name of the property that changed</param>
		protected void NotifyPropertyChanged(string propertyName)
		{
			//The sole reason for this class is that the PropertyChanged event is now dispatched on the UI thread because
			//it is annoying to deal with cross-thread updates in the UI.
			UiThreadDispatcher.BeginInvoke(() =>
			{
				// Runs later on the UI thread, so subscribers are checked then rather than when
				// the change was raised, and the caller does not wait for handlers.
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				}
			});
		}
	}
}
