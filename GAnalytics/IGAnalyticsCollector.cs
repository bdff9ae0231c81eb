/*
 * Declares one operation, sending an IParameter, which implementing collectors must provide.
 */
using GAnalytics.Parameters;

namespace GAnalytics.GAnalytics
{
    public interface IGAnalyticsCollector
    {
        void Send(IParameter parameter);
    }
}
