/*
 * Queries a time server with one 48-byte NTP request over UDP and returns the server's transmit
 * time as UTC. The name overload resolves the host and keeps the first IPv4 address, then the
 * endpoint overload connects, sends and receives. It waits for each step on both the operation and
 * the cancel event, and a timeout or a cancel raises NtpClientException with a code naming that
 * step.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SolraVio.Clock.MFToolkit.Net.Ntp
{
    internal static class NtpClient
    {
        #region Constants

        /// <summary>
        /// Used only by the overload that takes no server name.
        /// </summary>
        private const string DefNtpServer = "time-a.nist.gov";

        #endregion

        #region Methods

        public static DateTime GetNetworkTime(WaitHandle cancelEvent, int timeout = -1)
        {
            return GetNetworkTime(DefNtpServer, cancelEvent, timeout);
        }

        public static DateTime GetNetworkTime(string ntpServer, WaitHandle cancelEvent, int timeout = -1)
        {
            try
            {
                // Only the first resolved IPv4 address is used, as the socket is IPv4 only.
                var addressList = Dns.GetHostEntry(ntpServer).AddressList;
                var address = addressList == null ? null : Array.Find(addressList, a => a.AddressFamily == AddressFamily.InterNetwork);
                if (address == null)
                {
                    throw new NtpClientException(NtpClientCode.CouldNotResolveIp);
                }
                // 123 is the standard NTP port.
                var ipEndPoint = new IPEndPoint(address, 123);

                return GetNetworkTime(ipEndPoint, cancelEvent, timeout);
            }
            catch (SocketException)
            {
                // Any SocketException raised inside this overload is reported as
                // CouldNotResolveIp.
                throw new NtpClientException(NtpClientCode.CouldNotResolveIp);
            }
        }

        public static DateTime GetNetworkTime(IPEndPoint ep, WaitHandle cancelEvent, int timeout = -1)
        {
            DateTime result;

            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                var ar = socket.BeginConnect(ep, null, null);
                // WaitAny returns 0 when the socket step completes, 1 when the cancel event is
                // set, or WaitTimeout; the timeout applies to each of the three steps separately,
                // so one query can take up to three times it.
                var i = WaitHandle.WaitAny(new[] { ar.AsyncWaitHandle, cancelEvent }, timeout);
                if (i == WaitHandle.WaitTimeout)
                {
                    throw new NtpClientException(NtpClientCode.ConnectTimeout);
                }
                if (i == 1)
                {
                    throw new NtpClientException(NtpClientCode.Canceled);
                }
                socket.EndConnect(ar);

                // The same 48-byte buffer carries the request and then receives the reply.
                var ntpData = new byte[48];
                ntpData[0] = 0x1B;
                for (int j = 1; j < 48; j++)
                {
                    ntpData[j] = 0;
                }
                ar = socket.BeginSend(ntpData, 0, ntpData.Length, SocketFlags.None, null, null);
                i = WaitHandle.WaitAny(new[] { ar.AsyncWaitHandle, cancelEvent }, timeout);
                if (i == WaitHandle.WaitTimeout)
                {
                    throw new NtpClientException(NtpClientCode.SendTimeout);
                }
                if (i == 1)
                {
                    throw new NtpClientException(NtpClientCode.Canceled);
                }
                socket.EndSend(ar);

                ar = socket.BeginReceive(ntpData, 0, ntpData.Length, SocketFlags.None, null, null);
                i = WaitHandle.WaitAny(new[] { ar.AsyncWaitHandle, cancelEvent }, timeout);
                if (i == WaitHandle.WaitTimeout)
                {
                    throw new NtpClientException(NtpClientCode.ReceiveTimeout);
                }
                if (i == 1)
                {
                    throw new NtpClientException(NtpClientCode.Canceled);
                }
                socket.EndReceive(ar);
                // Bytes 40 to 47 of the reply hold the transmit timestamp: 32-bit big-endian
                // seconds since the NTP epoch, then a 32-bit binary fraction of a second.
                ulong intPart = 0;
                ulong fractPart = 0;
                for (int j = 0; j <= 3; j++)
                {
                    intPart = 256 * intPart + ntpData[40 + j];
                }
                for (int j = 4; j <= 7; j++)
                {
                    fractPart = 256 * fractPart + ntpData[40 + j];
                }
                // The fraction becomes milliseconds by scaling with 1000/2^32, truncated:
                // 0x80000000 gives 500 ms. The product fits in a ulong because the fraction is
                // below 2^32.
                var milliseconds = intPart * 1000 + (fractPart * 1000) / 0x100000000L;
                var timeSpan = TimeSpan.FromTicks((long)milliseconds * TimeSpan.TicksPerMillisecond);
                // The timestamp counts from the epoch built here, so adding the span gives the
                // server's UTC time.
                var dateTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                dateTime += timeSpan;
                result = dateTime;
            }

            return result;
        }

        #endregion
    }
}
