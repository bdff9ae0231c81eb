/*
 * Holds no state of its own; it only passes the main dispatcher to its base view model.
 */
using SolraVio.Downloader.UI.Contexts;

namespace SolraVio.Downloader.UI.ViewModels 
{
    public class SearchHistoryNavigationViewModel : UiSyncedViewModel 
    {
        public SearchHistoryNavigationViewModel(IApplicationContext applicationContext) 
            : base(applicationContext.GlobalContext.MainDispatcher) 
        {

        }
    }
}
