/*
 * Turns a second Execute during a run into a restart: a flag marks a pending run, and the current
 * run is cancelled. When that run reports back, the flag is taken atomically, IsWorking is cleared
 * and Execute is called again, and the old run's event is swallowed. Cancel clears the flag, so an
 * explicit cancel ends with a normal Cancelled event.
 */
using System;
using System.Threading;

namespace SolraVio.Downloader.Logic.Threading.AsyncTasks {
    public abstract class BaseRestartableAsyncTask : BaseAsyncTask {
        private int _isNewExecuteScheduled;

        protected BaseRestartableAsyncTask(CancellationToken externalCancellationToken = default(CancellationToken)) :
            base(externalCancellationToken) {
            _isNewExecuteScheduled = 0;
        }

        public override void Execute() {
            ThrowIfDisposed();

            if (IsWorking) {
                Interlocked.Exchange(ref _isNewExecuteScheduled, 1);
                base.Cancel();
                return;
            }

            PrepareTaskForExecution();
            Task.Start();
        }

        public override void Cancel() {
            ThrowIfDisposed();

            Interlocked.Exchange(ref _isNewExecuteScheduled, 0);
            base.Cancel();
        }

        protected override void OnCompleted() {
            if (!PreprocessRaise()) {
                return;
            }

            base.OnCompleted();
        }

        protected override void OnCancelled() {
            if (!PreprocessRaise()) {
                return;
            }

            base.OnCancelled();
        }

        protected override void OnErrorOccurred(Exception exception) {
            if (!PreprocessRaise()) {
                return;
            }

            base.OnErrorOccurred(exception);
        }

        private new bool PreprocessRaise() {
            // Example: Execute during a run sets the flag to 1. When the cancelled run reaches
            // here, the flag is swapped to 0 and the next run starts with the current state, so
            // only that run's result is reported.
            if (Interlocked.CompareExchange(ref _isNewExecuteScheduled, 0, 1) == 1) {
                base.PreprocessRaise();
                Execute();
                return false;
            }

            return true;
        }
    }
}
