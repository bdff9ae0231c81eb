/*
 * Sends a single "Update"/"Clicked" event through the injected collector, with the given count in
 * its label.
 */
using Common.Advertising;
using GAnalytics.GAnalytics;
using GAnalytics.Parameters.Events;

namespace SolraVio.Downloader.SCollector.GoogleAnalytics
{
    public class BoomUpdateStatisticsSender : IUpdateStatisticsSender
    {
        private readonly AnalyticsCollectorBase _gAnalyticsCollector;

        public BoomUpdateStatisticsSender(AnalyticsCollectorBase gAnalyticsCollector)
        {
            _gAnalyticsCollector = gAnalyticsCollector;
        }

        public void SendEventUpdateClickedWhenShowCount(int count)
        {
            // The count is appended in decimal, so 3 gives "Show count: 3". Negative values pass
            // through unchanged.
            _gAnalyticsCollector.Send(new EventHit("Update", "Clicked", "Show count: " + count));
        }
    }
}
