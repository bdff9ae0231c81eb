/*
 * Reports why a refresh or an event-log walk stopped, as a DeltaClockState whose name also becomes
 * the message. Initialize catches it like any other exception and reports Unknown. The
 * constructors that take only a message leave State at its default, Succeeded, the enum's first
 * member.
 */
using System;
using System.Runtime.Serialization;

namespace SolraVio.Clock
{
    [Serializable]
    public class DeltaClockException : ApplicationException
    {
        /// <summary>
        /// Callers should branch on this field rather than parse the message.
        /// </summary>
        public readonly DeltaClockState State;

        public DeltaClockException(DeltaClockState state)
            : base(state.ToString())
        {
            State = state;
        }

        public DeltaClockException()
            : base(DeltaClockState.Succeeded.ToString())
        {
            State = DeltaClockState.Succeeded;
        }

        public DeltaClockException(string message)
            : base(message)
        {
        }

        public DeltaClockException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected DeltaClockException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

    }
}
