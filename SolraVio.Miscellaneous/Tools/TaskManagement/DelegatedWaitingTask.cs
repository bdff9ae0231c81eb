using System.Threading;

namespace SolraVio.Miscellaneous.Tools.TaskManagement
{
    /// <summary>
    /// A task whose work is a handler that may wait for an outside signal through a SafeWaiter.
    /// </summary>
    public class DelegatedWaitingTask : ITask
    {
        #region Nested types

        /// <summary>
        /// The work of the task. isCancellation refers to the task's own flag, so it reads true
        /// as soon as the task is cancelled, also while the handler runs.
        /// </summary>
        public delegate void TaskHandler(object sender, SafeWaiter waiter, ref bool isCancellation);

        /// <summary>
        /// How a wait ended.
        /// </summary>
        public enum WaitResult
        {
            /// <summary>Release was called.</summary>
            ExternalSignal,

            /// <summary>The time ran out.</summary>
            TimeOut,

            /// <summary>The task was cancelled.</summary>
            Cancellation
        }

        /// <summary>
        /// Lets a handler wait for a signal from another thread. A Release made before the Wait
        /// is not lost, and a Release after the wait ended does no harm.
        /// </summary>
        public class SafeWaiter
        {
            private readonly AutoResetEvent _signal = new AutoResetEvent(false);
            private readonly ManualResetEvent _cancellation = new ManualResetEvent(false);

            /// <summary>
            /// Ends the current or next wait with ExternalSignal.
            /// </summary>
            public void Release()
            {
                _signal.Set();
            }

            /// <summary>
            /// Waits for Release, the cancellation of the task or the end of the time.
            /// </summary>
            public WaitResult Wait(int milliseconds)
            {
                switch (WaitHandle.WaitAny(new WaitHandle[] { _cancellation, _signal }, milliseconds))
                {
                    case 0:
                        return WaitResult.Cancellation;
                    case 1:
                        return WaitResult.ExternalSignal;
                    default:
                        return WaitResult.TimeOut;
                }
            }

            internal void Cancel()
            {
                _cancellation.Set();
            }
        }

        #endregion

        #region Fields

        private readonly TaskHandler _handler;
        private readonly SafeWaiter _waiter = new SafeWaiter();
        private bool _isCancellation;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the task of a handler.
        /// </summary>
        public DelegatedWaitingTask(TaskHandler handler)
        {
            _handler = handler;
        }

        #endregion

        #region ITask

        /// <summary>
        /// Runs the handler.
        /// </summary>
        public void Execute()
        {
            _handler(this, _waiter, ref _isCancellation);
        }

        /// <summary>
        /// Sets the handler's isCancellation and ends its wait with Cancellation.
        /// </summary>
        public void Cancel()
        {
            _isCancellation = true;
            _waiter.Cancel();
        }

        #endregion
    }
}
