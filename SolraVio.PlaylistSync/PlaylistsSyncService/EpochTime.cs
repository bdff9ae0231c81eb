/*
 * Extension methods that convert between a DateTime and a double holding milliseconds since the
 * Unix epoch in UTC.
 */
using System;

namespace SolraVio.PlaylistSync.PlaylistsSyncService 
{
    public static class EpochTime
    {
        /// <summary>
        /// Fractions of a millisecond are kept. For example, 1000 gives one second past the epoch,
        /// with Kind set to UTC.
        /// </summary>
        public static DateTime FromUnixTime(this double unixTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddMilliseconds(unixTime);
        }
        public static double ToUnixTime(this DateTime date)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // DateTime subtraction ignores Kind, so a local-time value is measured as if it were
            // UTC.
            return Convert.ToDouble((date - epoch).TotalMilliseconds);
        }
    }
}
