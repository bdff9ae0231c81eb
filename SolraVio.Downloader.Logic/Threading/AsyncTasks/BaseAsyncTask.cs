/*
 * Runs one DoWork body at a time on a Task and reports how it ended through Completed, Cancelled
 * or ErrorOccurred, raised via the GUI dispatcher. Each Execute builds fresh token sources and a
 * new Task. The token given to DoWork fires on Cancel or on the token passed to the constructor.
 * IsWorking is set when a run is prepared and cleared just before its event is raised, so a
 * handler may call Execute again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.Logic.Threading.AsyncTasks {
    public abstract class BaseAsyncTask : IAsyncTask {
        private readonly CancellationToken _externalCancellationToken;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Linked source that combines the internal token with the external one; its token is the
        /// one DoWork receives.
        /// </summary>
        private CancellationTokenSource _commonTokenSource;

        protected Task Task { get; private set; }
        protected bool WasDisposed { get; private set; }

        protected BaseAsyncTask(CancellationToken externalCancellationToken = default(CancellationToken)) {
            _externalCancellationToken = externalCancellationToken;
        }

        public virtual event EventHandler Completed;
        public virtual event EventHandler Cancelled;
        public virtual event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;

        public virtual bool IsWorking { get; private set; }

        public virtual void Execute() {
            ThrowIfDisposed();
            // A second Execute during a run throws here; the restartable subclass overrides this
            // to queue a restart instead.
            if (IsWorking) {
                throw new InvalidOperationException("There is the task in process");
            }

            PrepareTaskForExecution();
            Task.Start();
        }

        public virtual void Cancel() {
            ThrowIfDisposed();

            // Does nothing when idle or already cancelled. The run ends only when DoWork observes
            // the token.
            if (IsWorking && !_cancellationTokenSource.IsCancellationRequested) {
                _cancellationTokenSource.Cancel();
            }
        }

        public virtual void Dispose() {
            if (WasDisposed) {
                return;
            }

            DisposeResources();
            WasDisposed = true;
            GC.SuppressFinalize(this);
        }

        protected void ThrowIfDisposed() {
            if (WasDisposed) {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        protected void PrepareTaskForExecution() {
            // Frees the previous run's token sources and Task before replacing them. Callers check
            // IsWorking first, so a live run's sources are not disposed while it still uses them.
            DisposeResources();

            _cancellationTokenSource = new CancellationTokenSource();
            _commonTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token, _externalCancellationToken);
            Task = new Task(DoWorkInternal);

            IsWorking = true;
        }

        private void DoWorkInternal() {
            try {
                DoWork(_commonTokenSource.Token);
                GuiThreadDispatcher.Instance.RequestGuiThreadAction(OnCompleted);
            } catch (OperationCanceledException) {
                GuiThreadDispatcher.Instance.RequestGuiThreadAction(OnCancelled);
            } catch (Exception exception) {
                GuiThreadDispatcher.Instance.RequestGuiThreadAction(() => OnErrorOccurred(exception));
            }
        }

        private void DisposeResources() {
            if (Task != null) {
                // Task.Dispose throws unless the task has finished, so an unfinished task is only
                // dropped, not disposed.
                if (Task.IsCompleted) {
                    Task.Dispose();
                }
                Task = null;
            }

            if (_commonTokenSource != null) {
                _commonTokenSource.Dispose();
                _commonTokenSource = null;
            }

            if (_cancellationTokenSource != null) {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        protected abstract void DoWork(CancellationToken cancellationToken);

        protected virtual void OnCompleted() {
            NotifyCompleted();
        }

        protected virtual void OnCancelled() {
            NotifyCancelled();
        }

        protected virtual void OnErrorOccurred(Exception exception) {
            NotifyErrorOccurred(exception);
        }

        protected virtual void PreprocessRaise() {
            IsWorking = false;
        }

        private void NotifyCompleted() {
            PreprocessRaise();
            EventsHelper.Raise(Completed, this, EventArgs.Empty);
        }

        private void NotifyCancelled() {
            PreprocessRaise();
            EventsHelper.Raise(Cancelled, this, EventArgs.Empty);
        }

        private void NotifyErrorOccurred(Exception exception) {
            PreprocessRaise();
            EventsHelper.Raise(ErrorOccurred, this, new ErrorOccurredEventArgs(exception));
        }
    }
}
