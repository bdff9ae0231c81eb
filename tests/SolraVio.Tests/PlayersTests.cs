/*
 * Tests UniversalPlayer on the tone file and folder provided by the base ToneFileTests. It covers
 * local playback, a YouTube token resolved through the shared web server, and both kinds of error
 * report. It also tests the Utils converters that turn JSValue results into .NET values. Playback
 * is checked through timed sleeps, a PropertyChanged subscription and bounded waits. Tests that
 * load a stream reset the player before they end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Awesomium.Core;
using SolraVio.AwesomiumUtils;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Interface;
using SolraVio.Playback;
using SolraVio.Playback.Universal;
using Un4seen.Bass;
using WebServices;
using Xunit;

namespace SolraVio.Tests
{
    public class PlayersTests : ToneFileTests
    {
        #region UniversalPlayer

        [Fact]
        public void UniversalPlayer_PlaysAToken_PausesSeeksAndFinishes()
        {
            var player = new UniversalPlayer(new HybridYoutubeParser());
            // Volume is set both before and after Initialize, so a value set on a player with no
            // track must be accepted.
            player.Volume = 0.5;
            player.Initialize(new TrackToken { Url = _file, ContentProviderId = "local" });
            player.Volume = 0.8;

            Assert.True(player.IsInitialized);
            // Playback assertions below assume a tone about 1.5 s long.
            Assert.InRange(player.Duration.TotalSeconds, 1.45, 1.6);

            player.Play();
            Thread.Sleep(300);
            player.Pause();
            // After 300 ms of play the position should be between 0.2 and 1.5 s; it must then stay
            // fixed through a further 150 ms while paused.
            TimeSpan paused = player.Position;
            Thread.Sleep(150);

            Assert.False(player.IsPlayed);
            Assert.InRange(paused.TotalSeconds, 0.2, 1.5);
            Assert.Equal(paused, player.Position);

            using (var finished = new ManualResetEventSlim())
            {
                // The handler is attached before the seek and play, so the change of IsFinished
                // cannot be missed; it also checks the value, since the same name is raised when
                // the flag clears.
                player.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "IsFinished" && player.IsFinished)
                    {
                        finished.Set();
                    }
                };
                // Seeking to 1.2 s leaves about 0.3 s of tone, so the finish should arrive well
                // within the 10 s wait.
                player.Seek(TimeSpan.FromSeconds(1.2));
                Assert.InRange(player.Position.TotalSeconds, 1.19, 1.21);
                player.Play();

                Assert.True(finished.Wait(10000));
            }
            player.Reset();
            Assert.False(player.IsInitialized);
        }

        [Fact]
        public void UniversalPlayer_YoutubeToken_IsResolvedThroughTheWatchPage()
        {
            var server = WebServer.Shared;
            var player = new UniversalPlayer(new HybridYoutubeParser());
            player.Initialize(new TrackToken { Url = "https://www.youtube.com/watch?v=MaVlateTram", ContentProviderId = "youtube.com" });
            try
            {
                Assert.True(player.IsInitialized);
                Assert.InRange(player.Duration.TotalSeconds, 4.9, 5.1);
                lock (server.Received)
                {
                    int watch = server.Received.FindIndex(r => r.Path == "/watch" && r.Query.Contains("MaVlateTram"));
                    int media = server.Received.FindIndex(r => r.Path == "/videoplayback" && r.Query.Contains("id=MaVlateTram"));
                    // The range 0..media-1 fails both when the media request is missing (index -1)
                    // and when it came before the watch page.
                    Assert.InRange(watch, 0, media - 1);
                }

                player.Play();
                // SpinUntil only bounds the wait; the two asserts after it report which condition
                // was not met.
                SpinWait.SpinUntil(() => player.Position > TimeSpan.Zero && player.Downloaded > TimeSpan.Zero, 10000);
                Assert.True(player.Position > TimeSpan.Zero);
                Assert.True(player.Downloaded > TimeSpan.Zero);
            }
            finally
            {
                // Reset in finally stops the stream even when an assertion fails.
                player.Reset();
            }
        }

        [Fact]
        public void UniversalPlayer_TokenThatCannotBeOpened_RaisesThePlayersError()
        {
            var player = new UniversalPlayer(new HybridYoutubeParser());
            TrackPlayerErrorEventArgs error = null;
            player.ErrorOccured += (sender, e) => error = (TrackPlayerErrorEventArgs)e;
            player.Initialize(new TrackToken { Url = Path.Combine(_folder, "missing.mp3"), ContentProviderId = "local" });

            player.Play();

            // The error is read right after Play with no wait, so it has to be raised during Play.
            Assert.Equal(TrackPlayerErrorEventArgs.ErrorKind.PlayerError, error.Error);
            Assert.True(player.IsFinished);
        }

        [Fact]
        public void UniversalPlayer_TokenWhoseLinkCannotBeResolved_ReportsTrackNotLoaded()
        {
            var player = new UniversalPlayer(new HybridYoutubeParser());
            TrackPlayerErrorEventArgs error = null;
            player.ErrorOccured += (sender, e) => error = (TrackPlayerErrorEventArgs)e;
            player.Initialize(new TrackToken { Url = _file, ContentProviderId = "local" });
            // A token with no URL replaces a working one: the player must end uninitialized and
            // report TrackNotLoaded, and Stop and Reset must still run without throwing.
            player.Initialize(new TrackToken { Url = null, ContentProviderId = "youtube.com" });

            Assert.False(player.IsInitialized);
            Assert.Equal(TrackPlayerErrorEventArgs.ErrorKind.TrackNotLoaded, error.Error);
            player.Stop();
            player.Reset();
        }

        #endregion

        #region AwesomiumUtils

        [Fact]
        public void Utils_GetSafeValues_ConvertJavascriptValues()
        {
            Assert.Equal(TimeSpan.FromSeconds(75), Utils.GetSafeTimeSpanValue(() => new JSValue(75)));
            // 2.9 becomes 2 s, so fractional seconds are truncated, not rounded.
            Assert.Equal(TimeSpan.FromSeconds(2), Utils.GetSafeTimeSpanValue(() => new JSValue(2.9)));
            Assert.True(Utils.GetSafeBooleanValue(() => new JSValue(true)));
            Assert.Equal(0.25, Utils.GetSafeDoubleValue(() => new JSValue(0.25)));
            // An integer JSValue is accepted as a double, while the int conversion below rejects
            // 3.0; the checks follow the JavaScript value's type.
            Assert.Equal(3d, Utils.GetSafeDoubleValue(() => new JSValue(3)));
            Assert.Equal(7, Utils.GetSafeIntValue(() => new JSValue(7)));
            Assert.Equal("abc", Utils.GetSafeStringValue(() => new JSValue("abc")));
        }

        [Fact]
        public void Utils_GetSafeValues_FallBackForNullOrWrongTypes()
        {
            Assert.Equal(TimeSpan.Zero, Utils.GetSafeTimeSpanValue(() => null));
            // No conversion between types is attempted: the string "12", the number 1 as a
            // boolean, an undefined value and a number as a string all give the default.
            Assert.Equal(TimeSpan.Zero, Utils.GetSafeTimeSpanValue(() => new JSValue("12")));
            Assert.False(Utils.GetSafeBooleanValue(() => new JSValue(1)));
            Assert.Equal(0d, Utils.GetSafeDoubleValue(() => new JSValue()));
            Assert.Equal(0, Utils.GetSafeIntValue(() => new JSValue(3.0)));
            Assert.Equal(string.Empty, Utils.GetSafeStringValue(() => new JSValue(5)));
        }

        #endregion
    }
}
