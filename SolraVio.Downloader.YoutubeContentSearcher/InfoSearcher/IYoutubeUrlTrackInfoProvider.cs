using SolraVio.Downloader.Logic.Threading.AsyncTasks;

namespace SolraVio.Downloader.YoutubeContentSearcher.InfoSearcher
{
    /// <summary>
    /// Извлекает из ютуб ссылки информацию о исполнителе и названии трека
    /// </summary>
    public interface IYoutubeUrlTrackInfoProvider : ICancellableTask
    {
        #region Properties

        YoutubeUrlTrack Track { get; set; }

        #endregion
    }
}
