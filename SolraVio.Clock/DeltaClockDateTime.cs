/*
 * Pairs a corrected UTC time with the clock type it came from.
 */
using System;

namespace SolraVio.Clock
{
    public struct DeltaClockDateTime
    {
        public DateTime DateTime;
        public DeltaClockType Type;
    }
}
