using System;
using System.Threading;

namespace SolraVio.Miscellaneous.Tools.TaskManagement
{
    /// <summary>
    /// Runs its tasks one after another on a background thread. A task that throws ends the run
    /// and the exception is reported through ErrorOccured, unless the run was cancelled.
    /// </summary>
    public class SequentalTaskManager : ITaskManager
    {
        #region Fields

        private readonly ITask[] _tasks;
        private volatile bool _isCancelled;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the manager of the tasks, run in the given order.
        /// </summary>
        public SequentalTaskManager(ITask[] tasks)
        {
            _tasks = tasks;
        }

        #endregion

        #region ITaskManager

        /// <summary>
        /// Raised on the background thread with the exception a task threw.
        /// </summary>
        public event EventHandler<Exception> ErrorOccured;

        /// <summary>
        /// Starts the run on a background thread.
        /// </summary>
        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "SequentalTaskManager" }.Start();
        }

        /// <summary>
        /// Cancels every task; those not started yet are skipped.
        /// </summary>
        public void Cancel()
        {
            _isCancelled = true;
            foreach (var task in _tasks)
            {
                task.Cancel();
            }
        }

        #endregion

        #region Methods

        private void Run()
        {
            foreach (var task in _tasks)
            {
                if (_isCancelled)
                {
                    return;
                }
                try
                {
                    task.Execute();
                }
                catch (Exception ex)
                {
                    if (!_isCancelled)
                    {
                        EventsHelper.Raise(ErrorOccured, this, ex);
                    }
                    return;
                }
            }
        }

        #endregion
    }
}
