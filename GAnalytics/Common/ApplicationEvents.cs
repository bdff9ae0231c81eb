namespace GAnalytics.Common
{
    /// <summary>
    /// Events of the running application that a sessioned collector can report by itself.
    /// </summary>
    public enum ApplicationEvents
    {
        /// <summary>
        /// The process exits.
        /// </summary>
        Exit,

        /// <summary>
        /// An unhandled exception ends the process.
        /// </summary>
        Crash
    }
}
