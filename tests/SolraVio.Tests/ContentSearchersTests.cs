/*
 * Exercises the content searchers and the key provider with the shared WebServer in place. A
 * private ITrack carries the searched artist, title and length. Search turns a searcher's
 * asynchronous Completed or ErrorOccured event into one returned object: a List of content infos
 * or the Exception. The tests tell success from failure by checking that object's type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using SolraVio.Downloader.ContentSearch;
using SolraVio.Downloader.PluginCommons;
using WebServices;
using Xunit;

namespace SolraVio.Tests
{
    public class ContentSearchersTests
    {
        /// <summary>
        /// Minimal ITrack: artist, title and whole seconds are its only data, the album fields
        /// return null and IsArtistNameNecessary returns true.
        /// </summary>
        private class SearchedTrack : ITrack
        {
            public SearchedTrack(string artist, string title, int seconds)
            {
                ArtistName = artist;
                TrackName = title;
                Duration = TimeSpan.FromSeconds(seconds);
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public string TrackName { get; private set; }
            public TimeSpan Duration { get; private set; }
            public string ArtistName { get; private set; }
            public string AlbumName { get { return null; } }
            public int? AlbumYear { get { return null; } }
            public string CoverUrl { get { return null; } }

            public bool IsArtistNameNecessary()
            {
                return true;
            }
        }

        /// <summary>
        /// Subscribes to both events, starts the search and waits up to 20000 ms for whichever
        /// arrives first. The handlers are removed in finally, so a searcher reused by a later call
        /// cannot add to a collection nobody reads.
        /// </summary>
        private static object Search(IContentSearcher searcher, ITrack track)
        {
            var results = new BlockingCollection<object>();
            // ToList copies the infos, which is why callers can assert the result is a
            // List<IContentInfo>.
            GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> completed = (s, t, infos) => results.Add(infos.ToList());
            GenericEventHandler<IContentSearcher, Exception, ITrack> failed = (s, e, t) => results.Add(e);
            searcher.Completed += completed;
            searcher.ErrorOccured += failed;
            try
            {
                searcher.Start(track);
                object result;
                Assert.True(results.TryTake(out result, 20000));
                return result;
            }
            finally
            {
                searcher.Completed -= completed;
                searcher.ErrorOccured -= failed;
            }
        }

        [Fact]
        public void ZvukoffFindsTheCatalogTrackAndSearchesAgainAfterAnError()
        {
            var server = WebServer.Shared;
            var searcher = new ZvukoffContentSearcher();

            // An unknown track must fail with exactly this message. The same searcher is then
            // reused, so its later successes show that an error leaves it able to search again.
            var error = Assert.IsType<Exception>(Search(searcher, new SearchedTrack("Nobody Known", "Silent Song", 100)));
            Assert.Equal("Obtaining trackId failed", error.Message);

            var paper = new SearchedTrack("Nova Lights", "Paper Satellites", 6);
            var info = Assert.IsType<ContentInfo>(Assert.Single(Assert.IsType<List<IContentInfo>>(Search(searcher, paper))));
            Assert.Equal("http://cdndl.zaycev.net/audio/NvLpaperSat.mp3", info.Url);
            Assert.Equal("vk.com", info.ProviderId);
            Assert.Same(paper, info.Track);

            var glass = Assert.IsType<ContentInfo>(Assert.Single(Assert.IsType<List<IContentInfo>>(Search(searcher, new SearchedTrack("Nova Lights", "Glass Harbor", 7)))));
            Assert.Equal("http://cdndl.zaycev.net/audio/NvLglassHrb.mp3", glass.Url);

            // Started without waiting, so the second Start meets a running search and must throw.
            // The spin then waits for IsSearching to clear, so no search outlives the test.
            searcher.Start(paper);
            Assert.Throws<InvalidOperationException>(() => searcher.Start(paper));
            Assert.True(SpinWait.SpinUntil(() => !searcher.IsSearching, 20000));
        }

        [Fact]
        public void VplayerCompletesWithTheMatchingContentRankedByDuration()
        {
            var server = WebServer.Shared;
            // The track lasts 5 s while the found content reports 6 s, so a match here does not
            // need equal durations.
            var track = new SearchedTrack("Nova Lights", "Paper Satellites", 5);

            var info = Assert.IsType<ContentInfo>(Assert.Single(Assert.IsType<List<IContentInfo>>(Search(new VplayerContentSearcher(), track))));

            Assert.Equal("http://cs1-standin.vk.me/audio/NvLpaperSat.mp3", info.Url);
            Assert.Equal(TimeSpan.FromSeconds(6), info.Duration);
            Assert.Equal(0.24, info.Rank, 6);
            Assert.Equal("vk.com", info.ProviderId);
        }

        [Fact]
        public void MzKeyProviderReturnsTheServersToken()
        {
            var server = WebServer.Shared;

            var key = MzKeyProvider.Instance.GetKey(false);

            // The token collection is read under a lock on itself.
            lock (MuzebraService.Tokens)
            {
                Assert.Contains(key, MuzebraService.Tokens);
            }
        }
    }
}
