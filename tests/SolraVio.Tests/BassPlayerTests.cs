/*
 * Tests the BASS-based player wrapper on a short generated tone: its duration, the position while
 * playing and after pause, seeking, the end-of-play event and the error for a missing file. xUnit
 * makes a new test class instance for each test, so every test gets its own folder and tone file,
 * and Dispose deletes them with the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SolraVio.BassPlayer;
using Un4seen.Bass;
using Xunit;

namespace SolraVio.Tests
{
    /// <summary>
    /// A temp folder with a 1.5 s tone made by ffmpeg, the audio device initialized as the program
    /// does at start (App.InitializeBass; a second call is refused).
    /// </summary>
    public abstract class ToneFileTests : IDisposable
    {
        protected readonly string _folder;
        protected readonly string _file;

        protected ToneFileTests()
        {
            // The result is not checked, so later tests go on with the device set up by the first.
            Bass.BASS_Init(0, 48000, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);
            _folder = Path.Combine(Path.GetTempPath(), GetType().Name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            _file = Path.Combine(_folder, "tone.mp3");
            // ffmpeg must finish before any test opens the file, hence the wait.
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i sine=frequency=440:duration=1.5 -ac 2 \"" + _file + "\"") { UseShellExecute = false });
            ffmpeg.WaitForExit();
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }
    }

    public class BassPlayerTests : ToneFileTests
    {
        [Fact]
        public void DurationIsTheFiles()
        {
            using (var player = new BassPlayerWrapper(_file, BassPlayerWrapper.DetectUriType(_file)))
            {
                // The range allows for the encoded file's length differing slightly from 1.5 s.
                Assert.InRange(player.Duration.TotalSeconds, 1.45, 1.6);
            }
        }

        [Fact]
        public void PositionAdvancesWhilePlayingAndStopsOnPause()
        {
            using (var player = new BassPlayerWrapper(_file, BassPlayerWrapper.UriType.DirectLink))
            {
                player.Play();
                Thread.Sleep(300);
                player.Pause();
                TimeSpan paused = player.PlayPosition;
                Thread.Sleep(200);

                // After about 300 ms of playing the position is at least 0.25 s, and equality
                // after another 200 ms shows that pause freezes it.
                Assert.InRange(paused.TotalSeconds, 0.25, 1.5);
                Assert.Equal(paused, player.PlayPosition);
            }
        }

        [Fact]
        public void SeekMovesThePosition()
        {
            using (var player = new BassPlayerWrapper(_file, BassPlayerWrapper.UriType.DirectLink))
            {
                player.Seek(TimeSpan.FromSeconds(1));

                Assert.InRange(player.PlayPosition.TotalSeconds, 0.99, 1.01);
            }
        }

        [Fact]
        public void PlayFinishedComesAtTheEnd()
        {
            using (var player = new BassPlayerWrapper(_file, BassPlayerWrapper.UriType.DirectLink))
            using (var finished = new ManualResetEventSlim())
            {
                player.PlayFinished += (sender, e) => finished.Set();
                // Starting 1.2 s in leaves about 0.3 s to play, and up to 10 s is allowed for the
                // event. At the end the position equals the duration exactly.
                player.Seek(TimeSpan.FromSeconds(1.2));
                player.Play();

                Assert.True(finished.Wait(10000));
                Assert.Equal(player.Duration, player.PlayPosition);
            }
        }

        [Fact]
        public void MissingFileRaisesErrorOccurred()
        {
            string missing = Path.Combine(_folder, "missing.mp3");
            using (var player = new BassPlayerWrapper(missing, BassPlayerWrapper.DetectUriType(missing)))
            {
                BassPlayer.ErrorEventArgs error = null;
                player.ErrorOccurred += (sender, e) => error = e;
                player.Play();

                // error is read right after Play returns, so the event must be raised during that
                // call; otherwise error would still be null.
                Assert.Equal(BASSError.BASS_ERROR_FILEOPEN, error.Error);
            }
        }
    }
}
