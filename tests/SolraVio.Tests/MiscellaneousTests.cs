/*
 * Tests small shared helpers against the shared local web server in WebServer.Shared. WebHelper is
 * checked for whole-page text, byte ranges read into a buffer with progress, cancellation, and a
 * bounded number of attempts. Mediator is checked for per-message delivery, and FilenameOperations
 * for character replacement. SequentalTaskManager is run through SessionManager to check
 * cancellation and error reporting. Tests that count requests hold a lock on server.Received while
 * reading it. The task tests wait on ManualResetEventSlim with time bounds, so a hang fails the
 * test instead of blocking it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using SolraVio.Miscellaneous.Tools;
using SolraVio.Miscellaneous.Tools.TaskManagement;
using WebServices;
using Xunit;

namespace SolraVio.Tests
{
    public class MiscellaneousTests
    {
        /// <summary>
        /// A test-only enum gives Mediator&lt;Message&gt; its own static Instance, because statics
        /// are kept per closed generic type, so registrations from other message types never reach
        /// these handlers.
        /// </summary>
        private enum Message
        {
            First,
            Second
        }

        [Fact]
        public void WebHelperReadsAWholeTextPage()
        {
            var server = WebServer.Shared;
            // The text is escaped into the query and expected back inside the page, so the
            // assertion shows that the accented characters survive encoding and decoding.
            var page = WebHelper.GetAllWebContentAsText("https://files.example/page?text=" + Uri.EscapeDataString("Café Ünïcode"));
            Assert.Equal("<html><body>Café Ünïcode</body></html>", page);
        }

        [Fact]
        public void WebHelperReadsAByteRangeIntoABufferWithProgress()
        {
            var server = WebServer.Shared;
            var media = File.ReadAllBytes(server.MediaFile(server.Catalog.FindVideo("NvLneonRain")));
            var buffer = new byte[1010];
            long progress = 0;
            // The range 100 to 1099 is inclusive: 1099 - 100 + 1 = 1000 bytes, which matches the
            // count of 1000 passed below.
            var context = new WebHelper.WebContext { RangeFrom = 100, RangeTo = 1099, AttemptionsCount = 2 };

            // The bytes go to buffer[10..1009]; the buffer has 1010 bytes so the 1000 bytes fit
            // exactly after the offset.
            var read = WebHelper.GetWebContentAsBytes("http://files.example/media/NvLneonRain.mp4", buffer, 10, 1000, context, p => progress += p);

            Assert.Equal(1000, read);
            Assert.Equal(1000, progress);
            // The first 10 bytes stay zero, which shows the offset was honoured and nothing was
            // written before it.
            Assert.Equal(new byte[10], buffer.Take(10).ToArray());
            Assert.Equal(media.Skip(100).Take(1000).ToArray(), buffer.Skip(10).ToArray());
        }

        [Fact]
        public void WebHelperStopsOnACancelledToken()
        {
            var server = WebServer.Shared;
            var cancellation = new CancellationTokenSource();
            // Three attempts are allowed, yet the single /drip request asserted below shows that a
            // cancellation is not retried.
            var context = new WebHelper.WebContext { Cancellation = cancellation.Token, AttemptionsCount = 3 };
            long progress = 0;

            Assert.ThrowsAny<OperationCanceledException>(() => WebHelper.GetWebContentAsBytes(
                "http://files.example/drip?n=50", new byte[50 * 1024], 0, 50 * 1024, context, p =>
                {
                    progress += p;
                    // Cancelling from the first progress report stops the transfer after its first
                    // chunk.
                    cancellation.Cancel();
                }));
            // Some bytes arrived, but fewer than 49 KiB of the 50 KiB requested, so the read
            // stopped early.
            Assert.InRange(progress, 1, 49 * 1024);
            lock (server.Received)
            {
                Assert.Single(server.Received, r => r.Path == "/drip");
            }
        }

        [Fact]
        public void WebHelperMakesItsAttemptsAtAnUnreachableHost()
        {
            var server = WebServer.Shared;
            // Unique ids keep the request counts below from seeing any other test's calls to
            // /flaky.
            var recovers = Guid.NewGuid().ToString("N");
            var down = Guid.NewGuid().ToString("N");
            var context = new WebHelper.WebContext { AttemptionsCount = 3 };

            // The first two attempts fail and the third returns "ok", so three attempts are enough
            // to recover.
            Assert.Equal("ok", WebHelper.GetAllWebContentAsText("http://files.example/flaky?fail=2&id=" + recovers, context));
            // With five failures queued, all three attempts fail and the last failure surfaces as
            // a WebException.
            Assert.Throws<WebException>(() => WebHelper.GetAllWebContentAsText("http://files.example/flaky?fail=5&id=" + down, context));
            lock (server.Received)
            {
                Assert.Equal(3, server.Received.Count(r => r.Query.Contains(recovers)));
                Assert.Equal(3, server.Received.Count(r => r.Query.Contains(down)));
            }
        }

        [Fact]
        public void MediatorDeliversAMessageToItsRegistrantsOnly()
        {
            var received = "";
            // Two handlers are registered for First and one for Second, so notifying First must
            // call only the first two, in registration order.
            Mediator<Message>.Instance.Register(m => received += "a" + m, Message.First);
            Mediator<Message>.Instance.Register(m => received += "b" + m, Message.First);
            Mediator<Message>.Instance.Register(m => received += "c" + m, Message.Second);

            Mediator<Message>.Instance.NotifyColleagues(Message.First);

            Assert.Equal("aFirstbFirst", received);
        }

        [Fact]
        public void FilenameOperationsMakesATrackNameACreatableFileName()
        {
            // A unique folder makes the single-file check below see only this test's file; the
            // finally block removes it recursively even when an assertion fails.
            var folder = Path.Combine(Path.GetTempPath(), "misc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // Each / : " < > * ? | and \ becomes an underscore while spaces stay, so
                // "*Paris*?" turns into "_Paris__".
                var name = FilenameOperations.ValidateFileName("AC/DC: \"Live\" <at> *Paris*? | B\\side.mp3");

                Assert.Equal("AC_DC_ _Live_ _at_ _Paris__ _ B_side.mp3", name);
                File.WriteAllText(Path.Combine(folder, name), "x");
                // Exactly one file with the same name proves that no separator survived to create
                // a subfolder or split the name.
                Assert.Equal(new[] { name }, Directory.GetFiles(folder).Select(Path.GetFileName).ToArray());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CancelledSessionEndsTheWaitingTaskAndSkipsTheRest()
        {
            var waiting = new ManualResetEventSlim();
            var done = new ManualResetEventSlim();
            // The starting value is TimeOut so that an untouched variable cannot pass as
            // Cancellation.
            var result = DelegatedWaitingTask.WaitResult.TimeOut;
            var sawCancellation = false;
            var secondRan = false;
            var sessions = new SessionManager();
            var manager = new SequentalTaskManager(new ITask[]
            {
                new DelegatedWaitingTask((object sender, DelegatedWaitingTask.SafeWaiter waiter, ref bool isCancellation) =>
                {
                    waiting.Set();
                    // The 10 s wait is meant to be cut short by the session's cancellation.
                    result = waiter.Wait(10000);
                    sawCancellation = isCancellation;
                    done.Set();
                }),
                new DelegatedWaitingTask((object sender, DelegatedWaitingTask.SafeWaiter waiter, ref bool isCancellation) => secondRan = true)
            });
            sessions.StartSession(manager);
            // Cancelling only after the first task has signalled guarantees that the cancellation
            // hits a running wait, not a task that has not started yet.
            Assert.True(waiting.Wait(5000));

            sessions.CancelSession();

            Assert.True(done.Wait(5000));
            Assert.Equal(DelegatedWaitingTask.WaitResult.Cancellation, result);
            Assert.True(sawCancellation);
            // The short pause gives the manager time to start the second task if it wrongly would,
            // before its flag is checked.
            Thread.Sleep(50);
            Assert.False(secondRan);
        }

        [Fact]
        public void TaskManagerReportsATasksExceptionAndStops()
        {
            var reported = new ManualResetEventSlim();
            Exception error = null;
            var secondRan = false;
            var manager = new SequentalTaskManager(new ITask[]
            {
                new DelegatedWaitingTask((object sender, DelegatedWaitingTask.SafeWaiter waiter, ref bool isCancellation) =>
                {
                    // Releasing before waiting makes the wait return ExternalSignal at once, so
                    // the released state is kept until Wait reads it.
                    waiter.Release();
                    Assert.Equal(DelegatedWaitingTask.WaitResult.ExternalSignal, waiter.Wait(5000));
                    // If the Assert above failed, its own exception would reach ErrorOccured
                    // instead, and the "failed" message check would catch that.
                    throw new InvalidOperationException("failed");
                }),
                new DelegatedWaitingTask((object sender, DelegatedWaitingTask.SafeWaiter waiter, ref bool isCancellation) => secondRan = true)
            });
            manager.ErrorOccured += (sender, exception) =>
            {
                error = exception;
                reported.Set();
            };

            // The session starts the tasks; the test only waits for the error event with a 5 s
            // bound.
            new SessionManager().StartSession(manager);

            Assert.True(reported.Wait(5000));
            Assert.Equal("failed", error.Message);
            Assert.False(secondRan);
        }
    }
}
