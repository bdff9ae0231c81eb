/*
 * Code-behind for the album view, which only loads its XAML.
 */
using SolraVio.Downloader.UI.ViewModels;
using System.Windows.Controls;

namespace SolraVio.Downloader.UI.Views
{
	public partial class AlbumView : UserControl
	{
		public AlbumView()
		{
			InitializeComponent();
		}
	}
}
