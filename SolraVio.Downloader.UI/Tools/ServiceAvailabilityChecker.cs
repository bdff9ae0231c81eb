/*
 * Tracks whether a host answers ICMP ping, checking once at construction and then every minute on
 * a timer. IsAvailable holds the latest result and is written from the timer's thread-pool
 * callback; any exception from Ping counts as unavailable.
 */
using System;
using System.Net.NetworkInformation;
using System.Timers;

namespace SolraVio.Downloader.UI.Tools
{
    public class ServiceAvailabilityChecker
    {
        /// <summary>
        /// In milliseconds, as the Timer constructor expects.
        /// </summary>
        private const float UpdateInterval = 60*1000; // 1 minute
        
        private string _serviceUrl;
        private Timer _timer;

        public ServiceAvailabilityChecker(string serviceUrl)
        {
            if (string.IsNullOrEmpty(serviceUrl))
            {
                throw new ArgumentNullException("serviceUrl");
            }
            _serviceUrl = serviceUrl;

            _timer = new Timer(UpdateInterval);
            _timer.Elapsed += OnUpdateElapsed;
            _timer.Enabled = true;
            // The first check runs synchronously, so the constructor waits until the ping returns
            // or times out, and IsAvailable is set before construction ends.
            UpdateIsAvailable();
        }

        public bool IsAvailable { get; private set; }

        private void UpdateIsAvailable()
        {
            bool isAvailable;
            try
            {
                Ping ping = new Ping();
                // serviceUrl is passed to Ping.Send as a host name or address; a value it cannot
                // resolve throws, and the check reports unavailable.
                isAvailable = ping.Send(_serviceUrl).Status == IPStatus.Success;
            }
            catch
            {
                isAvailable = false;
            }
            IsAvailable = isAvailable;
        }

        private void OnUpdateElapsed(object sender, ElapsedEventArgs args)
        {
            UpdateIsAvailable();
        }
    }
}
