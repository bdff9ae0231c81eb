using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace GAnalytics.GAnalytics
{
    /// <summary>
    /// Runs queued work one item at a time on a pool thread, in the order queued. A failing item
    /// is written to the trace and the next one runs.
    /// </summary>
    public class WorkingQueue
    {
        #region Fields

        private readonly Queue<Action> _work = new Queue<Action>();
        private bool _running;

        #endregion

        #region Methods

        /// <summary>
        /// Queues work; GAnalyticsWaiter counts it until it has run.
        /// </summary>
        public void Enqueue(Action work)
        {
            GAnalyticsWaiter.Instance.WorkQueued();
            lock (_work)
            {
                _work.Enqueue(work);
                if (_running)
                {
                    return;
                }
                _running = true;
            }
            ThreadPool.QueueUserWorkItem(state => Run());
        }

        private void Run()
        {
            while (true)
            {
                Action work;
                lock (_work)
                {
                    if (_work.Count == 0)
                    {
                        _running = false;
                        return;
                    }
                    work = _work.Dequeue();
                }

                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("Analytics work failed: {0}", ex.Message);
                }
                finally
                {
                    GAnalyticsWaiter.Instance.WorkDone();
                }
            }
        }

        #endregion
    }
}
