/*
 * Builds a collector that adds an installed-statistics flag on top of the session-aware base.
 * Create wires a GAnalyticsCollector inside a GAnalyticsAsyncCollector with a fresh WorkingQueue
 * and hands the same permission delegate to every layer. Sends are dropped when the flag is false
 * and otherwise passed to the base implementation.
 */
using System;
using GAnalytics.Parameters;

namespace GAnalytics.GAnalytics
{
    public class UserAllowedSessionedGAnalyticsCollector : SessionedGAnalyticsCollector
    {
        /// <summary>
        /// Fixed at construction, so a collector created with false stays silent for its whole
        /// lifetime.
        /// </summary>
        private readonly bool _isStatisticsInstalled;

        protected UserAllowedSessionedGAnalyticsCollector(
            bool isStatisticsInstalled,
            AnalyticsCollectorBase collector,
            string appName,
            string appVersion,
            Func<bool> statistcsAllowedFunc) :
            base(collector, appName, appVersion, statistcsAllowedFunc)
        {
            _isStatisticsInstalled = isStatisticsInstalled;
        }

        /// <summary>
        /// The constructor is protected, so outside callers obtain instances through this factory.
        /// </summary>
        public static UserAllowedSessionedGAnalyticsCollector Create(
            bool isStatisticsInstalled,
            string trackingId, string clientId,
            string appName, string appVersion,
            Func<bool> statisticsAllowedFunc)
        {
            return new UserAllowedSessionedGAnalyticsCollector(
                isStatisticsInstalled,
                new GAnalyticsAsyncCollector(
                    new GAnalyticsCollector(
                        trackingId, 
                        clientId, 
                        statisticsAllowedFunc), 
                    new WorkingQueue(), 
                    statisticsAllowedFunc), 
                appName, 
                appVersion,
                statisticsAllowedFunc);
        }

        protected override void SendInternal(IParameter parameter)
        {
            if (!_isStatisticsInstalled)
            {
                return;
            }

            base.SendInternal(parameter);
        }
    }
}
