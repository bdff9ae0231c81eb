/*
 * Carries the failing DeltaClockState to InitializeError handlers; ToString returns the state's
 * enum name.
 */
using System;

namespace SolraVio.Clock
{
    public class DeltaClockErrorEventArgs : EventArgs
    {
        public readonly DeltaClockState State;

        public DeltaClockErrorEventArgs(DeltaClockState state)
        {
            State = state;
        }

        public override string ToString()
        {
            return State.ToString();
        }
    }
}
