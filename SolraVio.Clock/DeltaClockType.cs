namespace SolraVio.Clock
{
    /// <summary>
    /// Reliability of a reported time, from most to least reliable.
    /// </summary>
    public enum DeltaClockType
    {
        /// <summary>
        /// Exact global time.
        /// </summary>
        NtpExact,
        /// <summary>
        /// Global time by system event log.
        /// </summary>
        LocalExact,
        /// <summary>
        /// Local time by stored before delta.
        /// </summary>
        LocalBad,
        /// <summary>
        /// Local time.
        /// </summary>
        NotSyncedExact,
        /// <summary>
        /// Local time.
        /// </summary>
        NotSyncedBad
    }
}
