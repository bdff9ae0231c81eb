using System;
using System.Threading;
using Microsoft.Win32;
using Ntp;
using SolraVio.Clock;
using SolraVio.Clock.MFToolkit.Net.Ntp;
using Xunit;

namespace SolraVio.Tests
{
    public class ClockTests
    {
        [Fact]
        public void NtpClientReturnsTheServersTime()
        {
            using (var server = new SntpServer(TimeSpan.FromHours(3)))
            using (var cancel = new ManualResetEvent(false))
            {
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
                var ex = Assert.Throws<NtpClientException>(() => NtpClient.GetNetworkTime(server.EndPoint, cancel, 300));
                Assert.Equal(NtpClientCode.ReceiveTimeout, ex.Code);
                cancel.Set();
                ex = Assert.Throws<NtpClientException>(() => NtpClient.GetNetworkTime(server.EndPoint, cancel, 300));
                Assert.Equal(NtpClientCode.Canceled, ex.Code);
            }
        }

        [Fact]
        public void DeltaClockFallsBackAndRestarts()
        {
            var keyName = @"Software\SolraVioTests\Clock" + Guid.NewGuid().ToString("N");
            var key = Registry.CurrentUser.CreateSubKey(keyName);
            try
            {
                DeltaClock.Start(key, 20000);
                var first = DeltaClock.Instance;
                for (int i = 0; i < 300 && !first.IsInitializationCompleted; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(first.IsInitializationCompleted);
                var now = first.GetCurrentDateTime();
                Assert.NotEqual(DeltaClockType.NtpExact, now.Type);
                Assert.InRange((DateTime.UtcNow - now.DateTime).TotalSeconds, -2, 2);
                Assert.NotNull(key.OpenSubKey("DeltaClock"));
                DeltaClock.Stop();
                Assert.Null(DeltaClock.Instance);

                DeltaClock.Start(key, 20000);
                Assert.NotSame(first, DeltaClock.Instance);
                DeltaClock.Stop();
            }
            finally
            {
                DeltaClock.Stop();
                Registry.CurrentUser.DeleteSubKeyTree(keyName);
            }
        }
    }
}
