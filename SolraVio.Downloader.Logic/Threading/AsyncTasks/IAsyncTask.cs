using System;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.Threading.AsyncTasks
{
    /// <summary>
    /// Exactly one of Completed, Cancelled or ErrorOccurred is expected to end each Execute.
    /// </summary>
    public interface IAsyncTask
    {
        event EventHandler Completed;
        event EventHandler Cancelled;

        event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;

        bool IsWorking { get; }

        void Execute();

        void Cancel();
    }
}
