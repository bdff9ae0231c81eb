/*
 * Exception raised when one of the application's contexts cannot be built, carrying the failing
 * context's name alongside the message. Two constructors build a fixed message from that name, and
 * the other two take the caller's own message instead.
 */
using System;

namespace SolraVio.Downloader.UI.Contexts
{
    internal class ContextInitializationException : Exception
    {
        #region Constants
        /// <summary>
        /// The {0} placeholder is filled with the contextName passed to the constructor.
        /// </summary>
        const string DefaultMessageFormat = "Context '{0}' initialization failed.";
        #endregion

        #region Constructors
        public ContextInitializationException(string contextName) : base(string.Format(DefaultMessageFormat, contextName))
        {
            ContextName = contextName;
        }

        public ContextInitializationException(string contextName, Exception innerException) : base(string.Format(DefaultMessageFormat, contextName), innerException)
        {
            ContextName = contextName;
        }

        public ContextInitializationException(string contextName, string message) : base(message)
        {
            ContextName = contextName;
        }

        public ContextInitializationException(string contextName, string message, Exception innerException) : base(message,innerException)
        {
            ContextName = contextName;
        }


        #endregion
        #region Properties
        public string ContextName { get; private set; }
        #endregion
    }
}
