using System;
using System.Collections.Generic;
using GAnalytics.Common;
using GAnalytics.Extensions;
using GAnalytics.Parameters;
using GAnalytics.Parameters.Common;

namespace GAnalytics.GAnalytics
{
    /// <summary>
    /// Adds the application name and version to every hit and starts the session with the first
    /// hit it passes on.
    /// </summary>
    public class SessionedGAnalyticsCollector : AnalyticsCollectorBase
    {
        #region Fields

        private readonly AnalyticsCollectorBase _collector;
        private readonly ApplicationInfo _applicationInfo;
        private readonly object _lock = new object();
        private bool _sessionStarted;

        #endregion

        #region Constructors

        protected SessionedGAnalyticsCollector(
            AnalyticsCollectorBase collector,
            string appName,
            string appVersion,
            Func<bool> statisticsAllowedFunc)
            : base(statisticsAllowedFunc)
        {
            _collector = collector;
            _applicationInfo = new ApplicationInfo(appName, appVersion);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds the collector chain: this session wrapper, then the background queue, then the
        /// direct sender. Each application event in the mapping is sent, as the hit its function
        /// makes, when that event happens.
        /// </summary>
        public static SessionedGAnalyticsCollector Create(
            string trackingId, string clientId,
            string appName, string appVersion,
            Func<bool> statisticsAllowedFunc,
            Dictionary<ApplicationEvents, Func<IParameter>> applicationEventsMapping)
        {
            var collector = new SessionedGAnalyticsCollector(
                new GAnalyticsAsyncCollector(
                    new GAnalyticsCollector(trackingId, clientId, statisticsAllowedFunc),
                    new WorkingQueue(),
                    statisticsAllowedFunc),
                appName,
                appVersion,
                statisticsAllowedFunc);

            Func<IParameter> hit;
            if (applicationEventsMapping.TryGetValue(ApplicationEvents.Exit, out hit))
            {
                AppDomain.CurrentDomain.ProcessExit += (sender, args) => collector.Send(hit());
            }
            Func<IParameter> crashHit;
            if (applicationEventsMapping.TryGetValue(ApplicationEvents.Crash, out crashHit))
            {
                AppDomain.CurrentDomain.UnhandledException += (sender, args) => collector.Send(crashHit());
            }

            return collector;
        }

        protected override void SendInternal(IParameter parameter)
        {
            var hit = parameter.Add(_applicationInfo);
            lock (_lock)
            {
                if (!_sessionStarted)
                {
                    _sessionStarted = true;
                    hit = hit.Add(SessionControl.Start);
                }
            }

            _collector.Send(hit);
        }

        #endregion
    }
}
