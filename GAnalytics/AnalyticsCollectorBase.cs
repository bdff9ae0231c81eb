/*
 * Forwards parameters to a subclass's SendInternal only while a caller-supplied permission
 * delegate returns true.
 */
using System;
using GAnalytics.Parameters;

namespace GAnalytics.GAnalytics
{
    public abstract class AnalyticsCollectorBase
    {
        private readonly Func<bool> _statisticsAllowedFunc;

        protected abstract void SendInternal (IParameter parameter);

        protected AnalyticsCollectorBase(Func<bool> statisticsAllowedFunc)
        {
            _statisticsAllowedFunc = statisticsAllowedFunc;
        }

        public void Send(IParameter parameter)
        {
            // The delegate is re-evaluated on each call, so withdrawing permission stops later
            // sends.
            if (_statisticsAllowedFunc.Invoke())
            {
                SendInternal(parameter);
            }
        }
    }
}
