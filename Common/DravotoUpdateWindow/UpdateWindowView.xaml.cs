using System.Windows;

namespace Common.DravotoUpdateWindow
{
    /// <summary>
    /// The update window: an Update button and a Later button that closes it.
    /// </summary>
    public partial class UpdateWindowView : Window
    {
        public UpdateWindowView()
        {
            InitializeComponent();
        }

        private void OnUpdateClick(object sender, RoutedEventArgs e)
        {
            ((UpdateWindowViewModel)DataContext).Update();
        }
    }
}
