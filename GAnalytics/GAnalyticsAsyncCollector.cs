using System;
using GAnalytics.Parameters;

namespace GAnalytics.GAnalytics
{
    /// <summary>
    /// Hands each hit to a working queue, which passes it on to the inner collector in the
    /// background, in the order sent.
    /// </summary>
    public class GAnalyticsAsyncCollector : AnalyticsCollectorBase
    {
        #region Fields

        private readonly AnalyticsCollectorBase _collector;
        private readonly WorkingQueue _workingQueue;

        #endregion

        #region Constructors

        public GAnalyticsAsyncCollector(AnalyticsCollectorBase collector, WorkingQueue workingQueue, Func<bool> statisticsAllowedFunc)
            : base(statisticsAllowedFunc)
        {
            _collector = collector;
            _workingQueue = workingQueue;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds a queued collector over a direct sender; the application name and version, when
        /// given, are added to every hit.
        /// </summary>
        public static GAnalyticsAsyncCollector Create(string trackingId, string clientId, Func<bool> statisticsAllowedFunc,
            string appName, string appVersion)
        {
            return new GAnalyticsAsyncCollector(
                new GAnalyticsCollector(trackingId, clientId, statisticsAllowedFunc, appName, appVersion),
                new WorkingQueue(),
                statisticsAllowedFunc);
        }

        protected override void SendInternal(IParameter parameter)
        {
            _workingQueue.Enqueue(() => _collector.Send(parameter));
        }

        #endregion
    }
}
