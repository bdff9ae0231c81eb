/*
 * Outcomes reported through DeltaClockException and InitializeError; Succeeded is also the default
 * value.
 */
namespace SolraVio.Clock
{
    public enum DeltaClockState
    {
        Succeeded,
        Canceled,
        ForceTerminated,
        Timeout,
        Unknown
    }
}
