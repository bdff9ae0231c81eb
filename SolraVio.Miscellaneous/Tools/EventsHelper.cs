using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace SolraVio.Miscellaneous.Tools
{
    /// <summary>
    /// Raises events in one call, whatever the delegate type.
    /// </summary>
    public static class EventsHelper
    {
        #region Methods

        /// <summary>
        /// Invokes each target of a non-null handler with the given arguments.
        /// </summary>
        public static void Raise(this Delegate handler, params object[] args)
        {
            if (handler == null)
            {
                return;
            }
            foreach (var target in handler.GetInvocationList())
            {
                try
                {
                    target.DynamicInvoke(args);
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
        }

        #endregion
    }
}
