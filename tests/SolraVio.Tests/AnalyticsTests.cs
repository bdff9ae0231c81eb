/*
 * Tests that usage events from the downloader's statistics senders arrive as hits at the shared
 * web server's analytics collect service. Each test makes a collector for a fresh client id and
 * keeps only the hits carrying that id, so tests sharing the one server never read each other's
 * hits. Hits are read only after GAnalyticsWaiter reports the sending work completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GAnalytics.Common;
using GAnalytics.GAnalytics;
using GAnalytics.Parameters;
using SolraVio.Downloader.SCollector.GoogleAnalytics;
using WebServices;
using Xunit;

namespace SolraVio.Tests
{
    public class AnalyticsTests
    {
        /// <summary>
        /// No application event is mapped to extra parameters, so hits carry only the collector's
        /// own fields.
        /// </summary>
        private static readonly Dictionary<ApplicationEvents, Func<IParameter>> EmptyMapping = new Dictionary<ApplicationEvents, Func<IParameter>>();

        private static AnalyticsCollectorBase CreateCollector(string clientId, Func<bool> allowed)
        {
            // The tracking id, application name and version given here are checked on every hit in
            // the first test; allowed is asked before each send.
            return SessionedGAnalyticsCollector.Create("UA-00000000-0", clientId, "YoutubeToMp3", "1.2.3", allowed, EmptyMapping);
        }

        private static List<System.Collections.Specialized.NameValueCollection> HitsOf(string clientId)
        {
            // Hits are Measurement Protocol name-value sets: cid is the client id, ec, ea and el
            // are the event category, action and label, and sc is the session control.
            return AnalyticsCollectService.Hits(WebServer.Shared).Where(h => h["cid"] == clientId).ToList();
        }

        [Fact]
        public void UsageEventsReachTheCollectorInOneSession()
        {
            var server = WebServer.Shared;
            var clientId = Guid.NewGuid().ToString();
            var sender = new BoomAnalyticsSender(CreateCollector(clientId, () => true));

            sender.SendEventApplicationStarted();
            sender.SendEventSearchStarted("UserString", "nova lights");
            sender.SendEventApplicationFinished();
            GAnalyticsWaiter.Instance.WaitWorkCompleted();

            var hits = HitsOf(clientId);
            Assert.Equal(new[] { "Launch/Start/", "Search/UserString/nova lights", "Launch/Finish/" },
                hits.Select(h => h["ec"] + "/" + h["ea"] + "/" + h["el"]));
            // Only the first and last events open and close the session; the search hit has no sc
            // at all.
            Assert.Equal(new[] { "start", null, "end" }, hits.Select(h => h["sc"]));
            Assert.All(hits, h =>
            {
                Assert.Equal("1", h["v"]);
                Assert.Equal("UA-00000000-0", h["tid"]);
                Assert.Equal("event", h["t"]);
                Assert.Equal("YoutubeToMp3", h["an"]);
                Assert.Equal("1.2.3", h["av"]);
            });
        }

        [Fact]
        public void NothingIsSentWithoutConsent()
        {
            var server = WebServer.Shared;
            var clientId = Guid.NewGuid().ToString();
            // The lambda captures this local, so setting it later turns consent on for the same
            // collector.
            var allowed = false;
            var sender = new BoomAnalyticsSender(CreateCollector(clientId, () => allowed));

            sender.SendEventApplicationStarted();
            sender.SendEventTrackDownloadingStarted("Nova Lights", "Neon Rain");
            GAnalyticsWaiter.Instance.WaitWorkCompleted();
            Assert.Empty(HitsOf(clientId));

            // Consent given later: the first hit then sent opens the session.
            allowed = true;
            sender.SendEventTrackDownloadingFinished("Nova Lights", "Neon Rain");
            GAnalyticsWaiter.Instance.WaitWorkCompleted();
            // Single shows that the two events sent without consent were dropped, not kept back
            // for later, and the first hit sent after consent still gets sc=start.
            var hit = Assert.Single(HitsOf(clientId));
            Assert.Equal("Nova Lights - Neon Rain", hit["el"]);
            Assert.Equal("start", hit["sc"]);
        }

        [Fact]
        public void UpdateClickIsSent()
        {
            var server = WebServer.Shared;
            var clientId = Guid.NewGuid().ToString();
            var sender = new BoomUpdateStatisticsSender(CreateCollector(clientId, () => true));

            sender.SendEventUpdateClickedWhenShowCount(3);
            GAnalyticsWaiter.Instance.WaitWorkCompleted();

            var hit = Assert.Single(HitsOf(clientId));
            Assert.Equal("Update/Clicked/Show count: 3", hit["ec"] + "/" + hit["ea"] + "/" + hit["el"]);
        }
    }
}
