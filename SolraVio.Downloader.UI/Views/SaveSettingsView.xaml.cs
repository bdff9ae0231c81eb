/*
 * Code-behind for the save settings window, which only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolraVio.Downloader.UI.Views
{
	public partial class SaveSettingsView : Window
	{
		public SaveSettingsView()
		{
			InitializeComponent();
		}
	}
}
