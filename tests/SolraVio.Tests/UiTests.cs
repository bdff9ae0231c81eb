/*
 * Tests separate pieces of the downloader UI. These cover command enabling, translation fallback
 * to neutral resources, settings that round-trip through the registry, and back-and-forward search
 * history. ContentLoadController is run over a ContentSearchAggregator whose searchers finish on
 * thread-pool threads, so the tests wait on events with timeouts. The download-state controller's
 * pause flag is covered too. Tests that change the registry or the current language put them back
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.UI;
using SolraVio.Downloader.UI.Contexts.Default;
using SolraVio.Downloader.UI.Search;
using SolraVio.Downloader.UI.Settings;
using SolraVio.Downloader.UI.Tools;
using Xunit;

namespace SolraVio.Tests
{
    public class UiTests
    {
        #region Stand-ins for the content searchers

        /// <summary>
        /// Carries only a provider id and a rank for the ordering test; size and duration are zero,
        /// and PropertyChanged is never raised.
        /// </summary>
        private class RankedContent : IContentInfo
        {
            public RankedContent(string providerId, double rank)
            {
                ProviderId = providerId;
                Rank = rank;
            }

            public object ProviderId { get; private set; }
            public double Rank { get; private set; }
            public long Size { get { return 0; } }
            public TimeSpan Duration { get { return TimeSpan.Zero; } }
            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Ends on a worker thread with its contents, or with its error.
        /// </summary>
        private class SearcherStandIn : IContentSearcher
        {
            /// <summary>
            /// Contents passed back on success; the error passed to the constructor, when not null,
            /// is what ErrorOccured carries instead.
            /// </summary>
            private readonly IContentInfo[] _contentInfos;
            private readonly Exception _error;

            public SearcherStandIn(Exception error, params IContentInfo[] contentInfos)
            {
                _error = error;
                _contentInfos = contentInfos;
            }

            public bool IsSearching { get; private set; }
            public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
            public event EventHandler Cancelled;
            public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

            /// <summary>
            /// Ends on a thread-pool thread, never inside Start. Both events are raised without a
            /// null check, so a caller must subscribe before calling Start.
            /// </summary>
            public void Start(ITrack track)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    if (_error != null)
                    {
                        ErrorOccured(this, _error, track);
                    }
                    else
                    {
                        Completed(this, track, _contentInfos);
                    }
                });
            }

            /// <summary>
            /// Does nothing, so a search already queued still reports its result.
            /// </summary>
            public void Stop()
            {
            }
        }

        #endregion

        [Fact]
        public void CommandExecutesOnlyWhileItCan()
        {
            bool canExecute = false;
            int executed = 0;
            int changed = 0;
            var command = new DelegateCommand(() => executed++, () => canExecute);
            command.CanExecuteChanged += (sender, args) => changed++;

            // CanExecute is false here, so this call must not run the action; executed ends at 1
            // from the second call only.
            command.Execute(null);
            Assert.False(command.CanExecute(null));
            canExecute = true;
            // Raises CanExecuteChanged exactly once; the handler counts it.
            command.RaiseCanExecuteChanged();
            command.Execute(null);

            Assert.True(command.CanExecute(null));
            Assert.Equal(1, executed);
            Assert.Equal(1, changed);
            SearchStatisticsInfo received = null;
            var searchInfo = new SearchStatisticsInfo(StartedBy.ArtistNameClick, "Nova Lights", ItWas.Suggestion, true);
            // The generic command must pass its argument through unchanged, so the same instance
            // comes back.
            new DelegateCommand<SearchStatisticsInfo>(info => received = info).Execute(searchInfo);
            Assert.Same(searchInfo, received);
        }

        [Fact]
        public void TranslationFallsBackToTheNeutralResources()
        {
            var globalContext = new DefaultGlobalContext();
            var language = globalContext.TranslationManager.CurrentLanguage;
            try
            {
                // German is selected; btnCancel must resolve to the neutral "Cancel", and an
                // unknown key comes back as the key itself.
                globalContext.TranslationManager.CurrentLanguage = CultureInfo.GetCultureInfo("de-DE");

                Assert.Equal("Cancel", globalContext.TranslationManager.Translate("btnCancel"));
                Assert.Equal(SolraVio_Downloader_UI.wndSavePathCaption, globalContext.TranslationManager.Translate("wndSavePathCaption"));
                Assert.Equal("noSuchText", globalContext.TranslationManager.Translate("noSuchText"));
            }
            finally
            {
                globalContext.TranslationManager.CurrentLanguage = language;
            }
        }

        [Fact]
        public void SettingsAreKeptInTheRegistry()
        {
            // A unique subkey per run under the current user; the finally removes the whole tree.
            string path = @"SOFTWARE\SolraVio.Tests\" + Guid.NewGuid().ToString("N");
            try
            {
                var userSettings = new UserSettings(path + @"\UserSettings");
                var systemSettings = new SystemSettings(path + @"\SystemSettings", path + @"\Licence");
                // A fresh key gives the defaults: automatic saving is on, and unset theme and
                // tag-tab values read as null.
                Assert.True(userSettings.IsSaveToFolderAutomatically);
                Assert.Null(userSettings.ColorTheme);
                Assert.Null(systemSettings.TagTabWasShown);

                userSettings.SaveToFolder = "/tmp/music";
                userSettings.IsSaveToFolderAutomatically = false;
                userSettings.VolumeLevel = 37.5;
                userSettings.LimitOfSpeedDownload = 400;
                userSettings.ColorTheme = "Carrot";
                userSettings.Culture = "de-DE";
                userSettings.HasAnyDownloadsCompleted = true;
                systemSettings.TagTabWasShown = false;
                systemSettings.IsYoutubeContentEnabled = true;
                systemSettings.LastShownMusicTag = "jazz";

                // New instances over the same paths must see every value, with no save call in
                // between, so each setter writes to the registry at once.
                var userSettingsRead = new UserSettings(path + @"\UserSettings");
                var systemSettingsRead = new SystemSettings(path + @"\SystemSettings", path + @"\Licence");
                Assert.Equal("/tmp/music", userSettingsRead.SaveToFolder);
                Assert.False(userSettingsRead.IsSaveToFolderAutomatically);
                Assert.Equal(37.5, userSettingsRead.VolumeLevel);
                Assert.Equal(400, userSettingsRead.LimitOfSpeedDownload);
                Assert.Equal("Carrot", userSettingsRead.ColorTheme);
                Assert.Equal("de-DE", userSettingsRead.Culture);
                Assert.True(userSettingsRead.HasAnyDownloadsCompleted);
                // TagTabWasShown is a nullable bool, so false is compared as a boxed value, not
                // with Assert.False.
                Assert.Equal(false, systemSettingsRead.TagTabWasShown);
                Assert.Equal(true, systemSettingsRead.IsYoutubeContentEnabled);
                Assert.Equal("jazz", systemSettingsRead.LastShownMusicTag);
            }
            finally
            {
                // Passing false keeps this from throwing if the key was never created.
                Registry.CurrentUser.DeleteSubKeyTree(path, false);
            }
        }

        [Fact]
        public void SearchQueryHistoryGoesBackAndForward()
        {
            // The history holds [no text, "nova lights", artist] with the position on the last.
            // Going back twice reaches the first entry, where HasPrevious is false and
            // GetPreviousQuery returns null. Going forward twice returns to the artist.
            var history = new SearchQueryHistory();
            Assert.False(history.HasPrevious);
            history.AppendQuery(null, null, null);
            history.AppendQuery(null, null, "nova lights");
            history.AppendQuery(new Artist(new SolraVio.Miscellaneous.Interface.Artist("Nova Lights")), null, "Nova Lights");

            Assert.Equal("nova lights", history.GetPreviousQuery().SearchText);
            Assert.Null(history.GetPreviousQuery().SearchText);
            Assert.False(history.HasPrevious);
            Assert.Null(history.GetPreviousQuery());
            Assert.Equal("nova lights", history.GetNextQuery().SearchText);
            var artistQuery = history.GetNextQuery();
            Assert.Equal("Nova Lights", artistQuery.Artist.Name);
            Assert.False(history.HasNext);

            // Stepping back to "nova lights" and then appending "river" drops the artist entry
            // ahead of it, so HasNext is false and back gives "nova lights" again.
            history.GetPreviousQuery();
            history.AppendQuery(null, null, "river");
            Assert.False(history.HasNext);
            Assert.Equal("nova lights", history.GetPreviousQuery().SearchText);
        }

        [Fact]
        public void AggregatedContentsComeBestRankFirst()
        {
            var track = new SolraVio.Downloader.InfoSearch.Models.Track { ArtistName = "Nova Lights", TrackName = "River" };
            // Three searchers: the first finds ranks 0.4 and 0.9, the second fails, and the third
            // finds 0.7. The merged result must be 0.9, 0.7, 0.4, and the failure must not stop
            // it.
            var controller = new ContentLoadController(new ContentSearcherDelegatedFactory(() => new ContentSearchAggregator(new IContentSearcher[]
            {
                new SearcherStandIn(null, new RankedContent("youtube.com", 0.4), new RankedContent("youtube.com", 0.9)),
                new SearcherStandIn(new InvalidOperationException("page changed")),
                new SearcherStandIn(null, new RankedContent("vk.com", 0.7))
            })), 1);
            IEnumerable<IContentInfo> loaded = null;
            using (var done = new ManualResetEventSlim())
            {
                controller.ContentInfoLoaded += (loadedTrack, contentInfos) =>
                {
                    loaded = contentInfos;
                    done.Set();
                };
                controller.Enqueue(track);
                controller.IsEnabled = true;

                Assert.True(done.Wait(5000));
            }

            Assert.Equal(new[] { 0.9, 0.7, 0.4 }, loaded.Select(contentInfo => contentInfo.Rank));
        }

        [Fact]
        public void AggregatedSearchFailsOnlyWhenNothingIsFound()
        {
            var track = new SolraVio.Downloader.InfoSearch.Models.Track { ArtistName = "Nova Lights", TrackName = "River" };
            var error = new InvalidOperationException("page changed");
            // One searcher finds nothing and the other fails, so the track gets no results and the
            // failure is reported with the same exception instance.
            var controller = new ContentLoadController(new ContentSearcherDelegatedFactory(() => new ContentSearchAggregator(new IContentSearcher[]
            {
                new SearcherStandIn(null),
                new SearcherStandIn(error)
            })), 1) { IsEnabled = true };
            Exception reported = null;
            using (var done = new ManualResetEventSlim())
            {
                controller.TrackLoadingErrorOccurred += (failedTrack, exception) =>
                {
                    reported = exception;
                    done.Set();
                };
                controller.Enqueue(track);

                Assert.True(done.Wait(5000));
            }

            Assert.Same(error, reported);
        }

        [Fact]
        public void UrgentTrackAfterClearingTheQueueIsQueued()
        {
            // The factory yields null; the test only checks the queue. With
            // KeepSingleHighestPriorityTrack set, an urgent track enqueued after Clear must be the
            // only entry.
            var controller = new ContentLoadController(new ContentSearcherDelegatedFactory(() => null), 1) { KeepSingleHighestPriorityTrack = true };
            var first = new SolraVio.Downloader.InfoSearch.Models.Track { ArtistName = "Nova Lights", TrackName = "River" };
            var second = new SolraVio.Downloader.InfoSearch.Models.Track { ArtistName = "Nova Lights", TrackName = "Neon Rain" };
            controller.Enqueue(first, true);
            controller.Clear();

            controller.Enqueue(second, true);

            Assert.Equal(new ITrack[] { second }, controller.TracksQueue);
        }

        [Fact]
        public void APauseAllIsOverOnceTheDownloadsEndWithoutPausing()
        {
            // From Idle to downloading, a pause-all sets IsPausing. When the download returns to
            // Idle without passing through a paused state, the pause counts as over and the flag
            // clears.
            var controller = new DownloadStateController();
            controller.RegisterDownloadState(DownloadStateController.DownloadState.Idle, DownloadStateController.DownloadState.Dowloading);
            controller.NotifyPauseAll();
            Assert.True(controller.IsPausing);

            controller.RegisterDownloadState(DownloadStateController.DownloadState.Dowloading, DownloadStateController.DownloadState.Idle);

            Assert.False(controller.IsPausing);
        }
    }
}
