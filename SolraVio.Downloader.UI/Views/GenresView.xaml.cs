/*
 * Scrollable genres view that reports to its view model when the user scrolls near the bottom,
 * through a dependency property pushed one way to the source. Changing the data context or tab
 * resets the scroll to the top.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolraVio.Downloader.UI.Views
{
	public partial class GenresView : UserControl
	{
		public static readonly DependencyProperty IsNeedContinueSearchingProperty = DependencyProperty.Register("IsNeedContinueSearching", typeof(bool), typeof(GenresView), new PropertyMetadata(false));

		public bool IsNeedContinueSearching
		{
			get { return (bool)GetValue(IsNeedContinueSearchingProperty); }
			set { this.SetValue(IsNeedContinueSearchingProperty, value); }
		}

		public GenresView()
		{
			InitializeComponent();
			ScrollContainer.ScrollChanged += ScrollContainerScrollChanged;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == DataContextProperty)
			{ 
				// Rebinds on every data context change, so the flag always feeds the current view
				// model's IsNeedContinueSearching.
				this.SetBinding(IsNeedContinueSearchingProperty, new System.Windows.Data.Binding("IsNeedContinueSearching") { Source = this.DataContext, Mode = System.Windows.Data.BindingMode.OneWayToSource });
				ScrollContainer.ScrollToTop();
			}
		}

		void ScrollContainerScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			var scrollView = sender as ScrollViewer;
			// Distance left to the bottom, e.g. ScrollableHeight 1000 and VerticalOffset 960 give
			// 40, which is below 50, so the flag becomes true.
			var durty = scrollView.ScrollableHeight - scrollView.VerticalOffset;
			if (scrollView != null && durty < 50)
			{
				// SetCurrentValue keeps the OneWayToSource binding, which a local SetValue would
				// replace.
				SetCurrentValue(IsNeedContinueSearchingProperty, true);
			} 
			else
			SetCurrentValue(IsNeedContinueSearchingProperty, false);
		}

		private void UserControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// The wheel event is swallowed and re-raised on the outer scroll container, so inner
			// controls cannot consume the scrolling.
			e.Handled = true;
			var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
			eventArg.RoutedEvent = MouseWheelEvent;
			eventArg.Source = sender;
			ScrollContainer.RaiseEvent(eventArg);
		}

		private void TabListBoxOnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ScrollContainer.ScrollToTop();
		}
	}
}
