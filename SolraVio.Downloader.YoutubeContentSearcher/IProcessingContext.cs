/*
 * Contract for controlling a running job: pause, resume, cancel, state checks and a cancellation
 * token.
 */
namespace SolraVio.Downloader.YoutubeContentSearcher
{
    public interface IProcessingContext
    {
        #region Methods

        void Pause();
        void Resume();
        void Cancel();
        void CheckProcessState();

        #endregion

        #region Properties

        System.Threading.CancellationToken Cancellation { get; }
        bool IsPaused { get; set; }

        #endregion
    }
}
