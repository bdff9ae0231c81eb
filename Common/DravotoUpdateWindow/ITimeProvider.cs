using System;

namespace Common.DravotoUpdateWindow
{
    /// <summary>
    /// Tells the time.
    /// </summary>
    public interface ITimeProvider
    {
        /// <summary>
        /// The current local time.
        /// </summary>
        DateTime Now { get; }
    }
}
