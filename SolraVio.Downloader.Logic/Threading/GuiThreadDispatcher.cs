/*
 * Lets worker threads run actions on the GUI thread. A single shared instance is created by
 * InitializeInGuiThread, which must be called on the GUI thread because the constructor captures
 * the current thread and its WPF Dispatcher. RequestGuiThreadAction queues work without waiting,
 * and InvokeGuiThreadAction builds on it to wait for completion and pass exceptions back to the
 * caller.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace SolraVio.Downloader.Logic.Threading
{
    public abstract class GuiThreadDispatcher
    {
        /// <summary>
        /// Stays null until InitializeInGuiThread runs, so Instance returns null before then.
        /// </summary>
        private static GuiThreadDispatcher _instance;

        public abstract Thread GuiThread { get; }

        /// <summary>
        /// Later calls do nothing, so the thread captured by the first call stays the GUI thread.
        /// </summary>
        public static void InitializeInGuiThread()
        {
            if (_instance == null)
                _instance = new GuiThreadDispatcherImplementor();
        }

        public static GuiThreadDispatcher Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Queues the action and returns at once; any exception the action throws is caught and
        /// discarded on the GUI thread.
        /// </summary>
        public virtual void RequestGuiThreadAction(Action action)
        {
            DoRequestGuiThreadAction(() =>
                                         {
                                             try
                                             {
                                                 action.Invoke();
                                             }
                                             catch (Exception)
                                             {
                                             }
                                         });
        }

        public virtual void InvokeGuiThreadAction(Action action)
        {
            // Running inline on the GUI thread keeps it from queuing work to itself and then
            // blocking while it waits for that work.
            if (Thread.CurrentThread == GuiThread)
            {
                action.Invoke();
                return;
            }

            // The calling thread blocks on this event until the queued wrapper signals that the
            // action has finished.
            using (var actionCompletedEvent = new AutoResetEvent(false))
            {
                Exception resultException = null;
                RequestGuiThreadAction(() =>
                                           {
                                               try
                                               {
                                                   try
                                                   {
                                                       action.Invoke();
                                                   }
                                                   catch (Exception exception)
                                                   {
                                                       // The exception is captured here so it can be
                                                       // rethrown on the calling thread rather than
                                                       // swallowed by RequestGuiThreadAction's catch.
                                                       resultException = exception;
                                                   }
                                               }
                                               finally
                                               {
                                                   // Set in finally so the waiting thread is always
                                                   // released once the action has run.
                                                   actionCompletedEvent.Set();
                                               }
                                           });
                actionCompletedEvent.WaitOne();

                if (resultException != null)
                    throw resultException;
            }
        }

        protected abstract void DoRequestGuiThreadAction(Action action);
    }

    public class GuiThreadDispatcherImplementor : GuiThreadDispatcher
    {
        private readonly Thread _guiThread;
        private readonly Dispatcher _mainDispathcer;

        public GuiThreadDispatcherImplementor()
        {
            // Captures the constructing thread and its Dispatcher, which is why construction must
            // happen on the GUI thread.
            _guiThread = Thread.CurrentThread;
            _mainDispathcer = Dispatcher.CurrentDispatcher;
        }

        public override Thread GuiThread
        {
            get { return _guiThread; }
        }

        protected override void DoRequestGuiThreadAction(Action action)
        {
            // BeginInvoke queues the action at Normal priority and returns without waiting for it
            // to run.
            _mainDispathcer.BeginInvoke(DispatcherPriority.Normal, action);
        }
    }
}
