using System.Threading;

namespace GAnalytics.GAnalytics
{
    /// <summary>
    /// Counts the work queued in all working queues, so the application can wait for its hits to
    /// be sent before it ends.
    /// </summary>
    public sealed class GAnalyticsWaiter
    {
        #region Fields

        private static readonly GAnalyticsWaiter _instance = new GAnalyticsWaiter();
        private readonly object _lock = new object();
        private int _pending;

        #endregion

        private GAnalyticsWaiter()
        {
        }

        /// <summary>
        /// The waiter of this process.
        /// </summary>
        public static GAnalyticsWaiter Instance
        {
            get { return _instance; }
        }

        #region Methods

        /// <summary>
        /// Blocks until every queued work item has run.
        /// </summary>
        public void WaitWorkCompleted()
        {
            lock (_lock)
            {
                while (_pending > 0)
                {
                    Monitor.Wait(_lock);
                }
            }
        }

        internal void WorkQueued()
        {
            lock (_lock)
            {
                _pending++;
            }
        }

        internal void WorkDone()
        {
            lock (_lock)
            {
                _pending--;
                Monitor.PulseAll(_lock);
            }
        }

        #endregion
    }
}
