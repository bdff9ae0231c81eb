using System.Threading;

namespace SolraVio.Downloader.Logic.Threading.AsyncTasks
{
    public interface ICancellableTask
    {
        /// <summary>
        /// The token lets the caller stop long work between steps.
        /// </summary>
        void Execute(CancellationToken cancellationToken);
    }
}
