/*
 * Borderless key-entry window that can be dragged by its layout root.
 */
using System.Windows;
using System.Windows.Input;

namespace SolraVio.Downloader.UI.Views
{
	public partial class EnterKeyView : Window
	{
		public EnterKeyView()
		{
			InitializeComponent();
		}

		private void OnLayoutRootMouseDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}
	}
}
