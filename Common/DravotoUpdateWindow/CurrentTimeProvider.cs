using System;

namespace Common.DravotoUpdateWindow
{
    /// <summary>
    /// The clock of this machine.
    /// </summary>
    public class CurrentTimeProvider : ITimeProvider
    {
        /// <summary>
        /// DateTime.Now.
        /// </summary>
        public DateTime Now
        {
            get { return DateTime.Now; }
        }
    }
}
