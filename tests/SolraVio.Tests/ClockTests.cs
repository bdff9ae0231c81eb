/*
 * Tests the NTP client against a local SNTP server, and the static DeltaClock's start, fallback
 * and stored delta. The class is in the DeltaClock xUnit collection, so it does not run in
 * parallel with other tests of that collection while the static clock is started and stopped.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using Ntp;
using SolraVio.Clock;
using SolraVio.Clock.MFToolkit.Net.Ntp;
using Xunit;

namespace SolraVio.Tests
{
    [Collection("DeltaClock")]
    public class ClockTests
    {
        [Fact]
        public void NtpClientReturnsTheServersTime()
        {
            using (var server = new SntpServer(TimeSpan.FromHours(3)))
            using (var cancel = new ManualResetEvent(false))
            {
                // The server is built with a 3 h offset, so the result is expected within 2 s of
                // UTC plus that offset.
                var time = NtpClient.GetNetworkTime(server.EndPoint, cancel, 5000);
                var expected = DateTime.UtcNow + server.Offset;
                Assert.InRange((expected - time).TotalSeconds, -2, 2);
            }
        }

        [Fact]
        public void NtpClientErrorPaths()
        {
            using (var server = new SntpServer(TimeSpan.Zero) { Silent = true })
            using (var cancel = new ManualResetEvent(false))
            {
                // A silent server never answers, so the 300 ms wait ends in ReceiveTimeout; once
                // cancel is set, the same call reports Canceled instead.
                var ex = Assert.Throws<NtpClientException>(() => NtpClient.GetNetworkTime(server.EndPoint, cancel, 300));
                Assert.Equal(NtpClientCode.ReceiveTimeout, ex.Code);
                cancel.Set();
                ex = Assert.Throws<NtpClientException>(() => NtpClient.GetNetworkTime(server.EndPoint, cancel, 300));
                Assert.Equal(NtpClientCode.Canceled, ex.Code);
            }
        }

        [Fact]
        public void DeltaClockFallsBackAndRestartsWithStoredDelta()
        {
            var keyName = @"Software\SolraVioTests\Clock" + Guid.NewGuid().ToString("N");
            var key = Registry.CurrentUser.CreateSubKey(keyName);
            try
            {
                var first = StartAndWait(key);
                var now = first.GetCurrentDateTime();
                // With no delta stored in the fresh key, the clock reports a not-synced type and a
                // time within 2 s of the system's UTC.
                Assert.True(now.Type == DeltaClockType.NotSyncedBad || now.Type == DeltaClockType.NotSyncedExact);
                Assert.InRange((DateTime.UtcNow - now.DateTime).TotalSeconds, -2, 2);
                DeltaClock.Stop();
                Assert.Null(DeltaClock.Instance);

                // A delta stored by an earlier synchronization is applied on the next start.
                var stored = key.OpenSubKey("DeltaClock", true);
                stored.SetValue("LastSynchronizationClock", DateTime.UtcNow.AddDays(-1).Ticks, RegistryValueKind.QWord);
                stored.SetValue("DeltaClock", TimeSpan.FromHours(1).Ticks, RegistryValueKind.QWord);
                var second = StartAndWait(key);
                Assert.NotSame(first, second);
                now = second.GetCurrentDateTime();
                Assert.True(now.Type == DeltaClockType.LocalBad || now.Type == DeltaClockType.LocalExact);
                // A stored delta of one hour puts the clock 59 to 61 minutes ahead of UTC, with a
                // local type.
                Assert.InRange((now.DateTime - DateTime.UtcNow).TotalMinutes, 59, 61);
            }
            finally
            {
                DeltaClock.Stop();
                Registry.CurrentUser.DeleteSubKeyTree(keyName);
            }
        }

        private static DeltaClock StartAndWait(RegistryKey key)
        {
            DeltaClock.Start(key, 20000);
            var clock = DeltaClock.Instance;
            // Polls up to 300 times every 100 ms, about 30 s, before asserting that initialization
            // completed.
            for (int i = 0; i < 300 && !clock.IsInitializationCompleted; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(clock.IsInitializationCompleted);
            return clock;
        }
    }
}
