/*
 * Carries an NtpClientCode out of NtpClient, with the code's name as the message. The
 * parameterless constructor sets Succeeded explicitly. The constructors that take only a message
 * leave Code at its default, also Succeeded, the enum's first member.
 */
using System;
using System.Runtime.Serialization;

namespace SolraVio.Clock.MFToolkit.Net.Ntp
{
    [Serializable]
    internal class NtpClientException : Exception
    {
        /// <summary>
        /// RefreshClock branches on this field; only Canceled stops the server loop.
        /// </summary>
        public readonly NtpClientCode Code;

        public NtpClientException(NtpClientCode code) :
            base(code.ToString())
        {
            Code = code;
        }

        public NtpClientException()
            : base(NtpClientCode.Succeeded.ToString())
        {
            Code = NtpClientCode.Succeeded;
        }

        public NtpClientException(string message) :
            base(message)
        {
        }

        public NtpClientException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected NtpClientException(
            SerializationInfo info,
            StreamingContext context) :
            base(info, context) { }
    }
}
