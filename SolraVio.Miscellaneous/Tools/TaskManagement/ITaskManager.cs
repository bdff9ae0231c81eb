using System;

namespace SolraVio.Miscellaneous.Tools.TaskManagement
{
    /// <summary>
    /// Runs a set of tasks in the background.
    /// </summary>
    public interface ITaskManager
    {
        /// <summary>
        /// Raised with the exception a task threw.
        /// </summary>
        event EventHandler<Exception> ErrorOccured;

        /// <summary>
        /// Starts the tasks and returns at once.
        /// </summary>
        void Start();

        /// <summary>
        /// Cancels the running task and skips the ones not started.
        /// </summary>
        void Cancel();
    }
}
