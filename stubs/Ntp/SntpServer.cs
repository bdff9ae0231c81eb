// Stand-in for the public NTP servers that DeltaClock and NtpClient ask: an SNTP server on
// 127.0.0.1 (a free UDP port) that answers each 48-byte client request with a server reply
// carrying its own clock's time, shifted by Offset.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ntp
{
    /// <summary>
    /// A small SNTP server on the loopback address.
    /// </summary>
    public sealed class SntpServer : IDisposable
    {
        #region Fields

        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly UdpClient _udp;
        private readonly Thread _thread;

        #endregion

        #region Constructor

        /// <summary>
        /// Starts the server on a free port of 127.0.0.1.
        /// </summary>
        public SntpServer(TimeSpan offset)
        {
            Offset = offset;
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            EndPoint = (IPEndPoint)_udp.Client.LocalEndPoint;
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Where the server listens.
        /// </summary>
        public IPEndPoint EndPoint { get; private set; }

        /// <summary>
        /// How far the served time is from this machine's clock.
        /// </summary>
        public TimeSpan Offset { get; private set; }

        /// <summary>
        /// Answers nothing while set, as an unreachable server.
        /// </summary>
        public bool Silent { get; set; }

        #endregion

        #region Methods

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var request = _udp.Receive(ref remote);
                    if (Silent || request.Length < 48 || (request[0] & 0x07) != 3)
                    {
                        continue;
                    }
                    var reply = new byte[48];
                    reply[0] = 0x1C; // leap 0, version 3, mode 4 (server)
                    reply[1] = 1;    // stratum
                    Array.Copy(request, 40, reply, 24, 8); // originate = client's transmit
                    var stamp = ToNtp(DateTime.UtcNow + Offset);
                    Array.Copy(stamp, 0, reply, 32, 8);    // receive
                    Array.Copy(stamp, 0, reply, 40, 8);    // transmit
                    _udp.Send(reply, reply.Length, remote);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static byte[] ToNtp(DateTime time)
        {
            var ticks = (time - Epoch).Ticks;
            var seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
            var fraction = (ulong)(ticks % TimeSpan.TicksPerSecond) * 0x100000000UL / TimeSpan.TicksPerSecond;
            var bytes = new byte[8];
            for (int i = 0; i < 4; i++)
            {
                bytes[3 - i] = (byte)(seconds >> (8 * i));
                bytes[7 - i] = (byte)(fraction >> (8 * i));
            }
            return bytes;
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void Dispose()
        {
            _udp.Close();
        }

        #endregion
    }
}
