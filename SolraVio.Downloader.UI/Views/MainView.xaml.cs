using System.Windows;
using System.Windows.Controls;
using Common.Advertising.Pages.ViewModel;
using SolraVio.Downloader.UI.Search;
using SolraVio.Downloader.UI.ViewModels;

namespace SolraVio.Downloader.UI.Views
{
    /// <summary>
    /// The main window. App sets its size, position and DataContext, a MainViewModel.
    /// </summary>
    public partial class MainView : Window
    {
        #region Constructors

        /// <summary>
        /// Loads the XAML.
        /// </summary>
        public MainView()
        {
            InitializeComponent();
        }

        #endregion

        #region Private methods

        private MainViewModel ViewModel
        {
            get { return (MainViewModel)DataContext; }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ViewModel.WindowLoadedCommand.Execute(null);
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // Only typing asks for suggestions, not text the program puts in the box.
            if (SearchBox.IsKeyboardFocused)
            {
                ViewModel.WebSearchViewModel.SuggestCommand.Execute(SearchBox.Text);
            }
        }

        private void OnSearchClick(object sender, RoutedEventArgs e)
        {
            var search = ViewModel.WebSearchViewModel;
            search.SearchCommand.Execute(new SearchStatisticsInfo(StartedBy.SearchButtonClick, search.SearchText, ItWas.UserString, false));
        }

        private void OnSuggestionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var suggestion = SuggestionList.SelectedItem as SuggestionViewModel;
            if (suggestion == null)
            {
                return;
            }

            // A suggestion of an artist alone searches the artist's top tracks.
            var search = ViewModel.WebSearchViewModel;
            search.SearchText = suggestion.Text;
            search.SearchCommand.Execute(new SearchStatisticsInfo(StartedBy.SuggestionClick, search.SearchText, ItWas.Suggestion, suggestion.HasArtistOnly));
        }

        private void OnUpdateClick(object sender, RoutedEventArgs e)
        {
            ((UpdatePageRealBase)((FrameworkElement)sender).DataContext).Update();
        }

        private void OnResultsScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Within 50 px of the end of the results more are asked for, as in GenresView.
            var results = ViewModel.WebSearchViewModel.SearchResultViewModel;
            if (results != null)
            {
                results.IsNeedContinueSearching = ResultsScroll.ScrollableHeight - ResultsScroll.VerticalOffset < 50;
            }
        }

        #endregion
    }
}
