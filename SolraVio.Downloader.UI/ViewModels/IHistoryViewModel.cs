/*
 * Lets a view model be told that a track download has started.
 */
namespace SolraVio.Downloader.UI.ViewModels
{
    public interface IHistoryViewModel
    {
        #region Methods
        void NotifyDownloadStarted(TrackDownloadViewModel trackDownloadViewModel);
        #endregion
    }
}
