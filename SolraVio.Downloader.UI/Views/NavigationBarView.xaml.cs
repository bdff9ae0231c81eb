namespace SolraVio.Downloader.UI.Views
{
    public partial class NavigationBarView
    {
        /// <summary>
        /// Initializes a new instance of the NavigationBarView class.
        /// </summary>
        public NavigationBarView()
        {
            // Only loads the XAML; this file holds no logic.
            InitializeComponent();
        }
    }
}
