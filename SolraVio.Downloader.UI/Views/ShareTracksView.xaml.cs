using System.Windows;

namespace SolraVio.Downloader.UI.Views
{
    /// <summary>
    /// The share dialog that TrackDownloadViewModel opens with a ShareTracksViewModel.
    /// </summary>
    public partial class ShareTracksView : Window
    {
        /// <summary>
        /// Only loads the XAML; this file holds no logic.
        /// </summary>
        public ShareTracksView()
        {
            InitializeComponent();
        }
    }
}
