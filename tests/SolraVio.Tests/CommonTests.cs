/*
 * Tests the shared update and settings code against the shared web server: product settings with
 * their embedded fallback, the update page among the advertising pages, persistence of
 * ApplicationSettings, when the update window is shown and what its update button does. Each
 * registry test runs under a fresh GUID-named key that WithKey deletes afterwards, and analytics
 * hits are read per client id. Shared server state that a test changes, the failing hosts and the
 * catalog's update version, is put back in a finally block.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Common;
using Common.Advertising;
using Common.Advertising.Pages.ViewModel;
using Common.Advertising.ViewModel;
using Common.DravotoUpdateWindow;
using Common.Interfaces;
using Common.Models;
using Common.Services;
using Common.Services.ContentProcessing;
using FmUpdater;
using GAnalytics.GAnalytics;
using Microsoft.Win32;
using SolraVio.Downloader.SCollector.GoogleAnalytics;
using SolraVio.Downloader.UI.ViewModels;
using WebServices;
using Xunit;

namespace SolraVio.Tests
{
    public class CommonTests
    {
        #region Helpers

        /// <summary>
        /// The embedded resource used as the local default settings when the remote content is
        /// missing or rejected.
        /// </summary>
        private const string DefaultSettingsResource = "Common.Resources.DefaultSettings.default_update_settings.json";

        /// <summary>
        /// A time provider whose time the test sets, so the show rules can be checked at chosen
        /// dates.
        /// </summary>
        private class Clock : ITimeProvider
        {
            public DateTime Now { get; set; }
        }

        /// <summary>
        /// Counts Execute calls so tests can assert that the application was not shut down.
        /// </summary>
        private class Shutdown : IApplicationShutdown
        {
            public int Calls;

            public void Execute()
            {
                Calls++;
            }
        }

        private static void WithKey(Action<string> test)
        {
            var name = "SolraVioTests-" + Guid.NewGuid();
            try
            {
                test(name);
            }
            finally
            {
                // The false argument keeps DeleteSubKeyTree from throwing when the test never
                // created the key.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Dravoto\" + name, false);
            }
        }

        private static string Hits(string clientId)
        {
            // Gives each hit of the client as category/action/label, joined by semicolons.
            return string.Join(";", AnalyticsCollectService.Hits(WebServer.Shared).Where(h => h["cid"] == clientId)
                .Select(h => h["ec"] + "/" + h["ea"] + "/" + h["el"]));
        }

        #endregion

        [Fact]
        public void ProductSettingsComeFromTheServiceElseTheEmbeddedDefault()
        {
            var server = WebServer.Shared;
            var local = new LocalContentRetriever(DefaultSettingsResource);
            var validator = new WebSettingsValidator();
            Func<string, IWebSettings> settingsFrom = url =>
                new WebSettings(new ContentDeterminator(new RemoteContentRetriever(url), local, validator).GetContent());
            const string url = "https://settings.vendor.example/settings/product_settings.json";

            // The settings URL answers a valid settings object, so its value is used.
            Assert.Equal("2020-01-01", settingsFrom(url).Settings["Start_Product_Update"]);
            // An answer that is no settings object.
            Assert.Equal("", settingsFrom("https://update.vendor.example/check?app=boom").Settings["Start_Product_Update"]);
            // The host set is changed under its own lock, as server.Received is read under lock
            // elsewhere in these tests.
            lock (server.FailingHosts)
            {
                server.FailingHosts.Add("settings.vendor.example");
            }
            try
            {
                // With the host failing, the determinator falls back to the embedded default,
                // whose value is empty.
                Assert.Equal("", settingsFrom(url).Settings["Start_Product_Update"]);
            }
            finally
            {
                // Removing the host in finally lets later tests on the shared server reach it
                // again, even when the assert fails.
                lock (server.FailingHosts)
                {
                    server.FailingHosts.Remove("settings.vendor.example");
                }
            }
        }

        [Fact]
        public void UpdatePageIsShownForANewerVersionAndItsButtonReportsTheShowCount()
        {
            var server = WebServer.Shared;
            var newest = server.Catalog.Updates["boom"];
            WithKey(key =>
            {
                var settings = new ApplicationSettings(ApplicationSettings.ApplicationType.DravotoYoutubeToMp3, @"Software\Dravoto\" + key);
                var clientId = Guid.NewGuid().ToString();
                var collector = GAnalyticsAsyncCollector.Create("UA-00000000-1", clientId, () => true, null, null);
                var shutdown = new Shutdown();
                try
                {
                    // First comes the catalog's newest version, then this build's own version,
                    // which counts as not newer. Only the first should raise UpdateAdvertising
                    // within 10 s, while the second waits 1 s for nothing.
                    foreach (var version in new[] { newest, typeof(UpdatePageBoom).Assembly.GetName().Version.ToString() })
                    {
                        server.Catalog.Updates["boom"] = version;
                        // The pages as MainViewModel joins them.
                        var page = new UpdatePageBoom(new BoomUpdateStatisticsSender(collector), settings, collector);
                        page.Updater = new OnlineInstallerUpdaterFactory(new NotificationAfterInstallationDetector(new RegistrySettings(key)),
                            new OnlineInstallerRunner("fr"), shutdown).CreateInstance();
                        var social = new SocialButtonsViewModel(null);
                        var advertising = new AdvertisingMainPageViewModel(new IAdvertisingPage[] { page, social });
                        var raised = new ManualResetEvent(false);
                        // Showing again on the event makes the update page the current page, which
                        // the assertion below checks.
                        advertising.UpdateAdvertising += (s, e) =>
                        {
                            advertising.Show();
                            raised.Set();
                        };
                        advertising.Show();
                        page.StartUpdateCheck();

                        var newer = version == newest;
                        Assert.Equal(newer, raised.WaitOne(newer ? 10000 : 1000));
                        // Without a newer version the social page stays current.
                        Assert.Same(newer ? (IAdvertisingPage)page : social, advertising.CurrentPage);
                        if (newer)
                        {
                            // The view's update button.
                            ((UpdatePageRealBase)advertising.CurrentPage).Update();
                        }
                    }
                    GAnalyticsWaiter.Instance.WaitWorkCompleted();
                    Assert.Equal(1, settings.UpdateCount);
                    // The hits are sorted because the two events may arrive in either order; both
                    // carry show count 1, and UpdateCount is 1 after the one round with a newer
                    // version.
                    Assert.Equal(new[] { "Update/Clicked/Show count: 1", "Update/Shown/Show count: 1" }, Hits(clientId).Split(';').OrderBy(h => h));
                    lock (server.Received)
                    {
                        // The click downloads the installer with the runner's language, fr.
                        Assert.Contains(server.Received, r => r.Path == "/download/online_installer.exe" && r.Query == "?lang=fr");
                    }
                    Assert.Equal(0, shutdown.Calls);
                }
                finally
                {
                    // Restores the catalog's version for other tests on the shared server.
                    server.Catalog.Updates["boom"] = newest;
                }
            });
        }

        [Fact]
        public void ApplicationSettingsKeepTheirValues()
        {
            WithKey(key =>
            {
                var path = @"Software\Dravoto\" + key;
                var settings = new ApplicationSettings(ApplicationSettings.ApplicationType.DravotoYoutubeToMp3, path);
                Assert.NotEqual(Guid.Empty, settings.UserID);
                Assert.False(settings.IsStatisticsInstalled);
                settings.IsStatisticsInstalled = true;
                settings.UpdateCount = 4;
                // SaveToRegistry writes every value, and a new instance on the same path reads
                // them back.
                settings.SaveToRegistry();

                var reloaded = new ApplicationSettings(ApplicationSettings.ApplicationType.DravotoYoutubeToMp3, path);
                Assert.Equal(settings.UserID, reloaded.UserID);
                Assert.True(reloaded.IsStatisticsInstalled);
                Assert.Equal(4, reloaded.UpdateCount);

                // Only the count is written at exit.
                reloaded.IsStatisticsInstalled = false;
                reloaded.UpdateCount = 7;
                reloaded.SaveToRegistryUpdateCount();
                var again = new ApplicationSettings(ApplicationSettings.ApplicationType.DravotoYoutubeToMp3, path);
                Assert.True(again.IsStatisticsInstalled);
                Assert.Equal(7, again.UpdateCount);
            });
        }

        [Fact]
        public void UpdateWindowIsShownOncePerCampaignAndNotAfterAnInstallation()
        {
            WithKey(key =>
            {
                var settings = new RegistrySettings(key);
                var detector = new NotificationAfterInstallationDetector(settings);
                var clock = new Clock { Now = new DateTime(2019, 12, 31, 12, 0, 0) };
                var applicationSettings = new ApplicationSettings(ApplicationSettings.ApplicationType.DravotoYoutubeToMp3, @"Software\Dravoto\" + key + @"\App");
                // ProgramAssembly is static, so setting it here holds for every later
                // ApplicationSettings in the process.
                ApplicationSettings.ProgramAssembly = typeof(CommonTests).Assembly;
                var collector = GAnalyticsAsyncCollector.Create("UA-00000000-2", Guid.NewGuid().ToString(), () => true, null, null);
                Func<string, UpdateWindowViewModel> window = start => new UpdateWindowViewModel(settings,
                    new UpdateWindowModel(start, settings, clock, null, detector, applicationSettings, collector), clock);

                // Before the campaign's start date the window is not shown.
                Assert.False(window("2020-01-01").NeedToShow());
                clock.Now = new DateTime(2020, 1, 2);
                // With an empty start date it is not shown either.
                Assert.False(window("").NeedToShow());
                var viewModel = window("2020-01-01");
                Assert.True(viewModel.NeedToShow());
                // Marking the window shown stops it for the same start date.
                viewModel.Shown();
                Assert.False(window("2020-01-01").NeedToShow());

                clock.Now = new DateTime(2020, 6, 2);
                // A new campaign from June 1: after an installation has started, only the first
                // check is held back, and the next one for the same campaign shows the window.
                detector.InstallationStarted();
                Assert.False(window("2020-06-01").NeedToShow());
                Assert.True(window("2020-06-01").NeedToShow());
            });
        }

        [Fact]
        public void UpdateButtonFetchesTheOnlineInstaller()
        {
            var server = WebServer.Shared;
            WithKey(key =>
            {
                var settings = new RegistrySettings(key);
                var detector = new NotificationAfterInstallationDetector(settings);
                var shutdown = new Shutdown();
                // de-DE resolves to the language that appears as lang=de in the installer request
                // below.
                var runner = new OnlineInstallerRunner(LanguageMapper.ResolveLanguage(new CultureInfo("de-DE")));
                var updater = new OnlineInstallerUpdaterFactory(detector, runner, shutdown).CreateInstance();
                var applicationSettings = new ApplicationSettings(ApplicationSettings.ApplicationType.DravotoYoutubeToMp3, @"Software\Dravoto\" + key + @"\App");
                ApplicationSettings.ProgramAssembly = typeof(CommonTests).Assembly;
                var clientId = Guid.NewGuid().ToString();
                var collector = GAnalyticsAsyncCollector.Create("UA-00000000-2", clientId, () => true, null, null);
                var clock = new CurrentTimeProvider();
                var viewModel = new UpdateWindowViewModel(settings,
                    new UpdateWindowModel("2020-01-01", settings, clock, updater, detector, applicationSettings, collector), clock);
                var clicked = 0;
                viewModel.UpdateButtonClicked += (s, e) => clicked++;

                // Update raises UpdateButtonClicked once and requests the installer from the
                // update host.
                viewModel.Update();

                Assert.Equal(1, clicked);
                lock (server.Received)
                {
                    Assert.Contains(server.Received, r => r.Host == "update.vendor.example"
                        && r.Path == "/download/online_installer.exe" && r.Query == "?lang=de");
                }
                // Starting the installer is Windows-only: the runner cannot start it here, so the
                // application is not shut down and no installation is recorded.
                Assert.Equal(0, shutdown.Calls);
                Assert.False(detector.IsAfterInstallation());
                GAnalyticsWaiter.Instance.WaitWorkCompleted();
                // The click is reported as one hit whose label is the application version.
                Assert.Equal("UpdateWindow/UpdateClicked/" + applicationSettings.Version, Hits(clientId));
            });
        }
    }
}
