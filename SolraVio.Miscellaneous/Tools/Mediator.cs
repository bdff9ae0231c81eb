using System;
using System.Collections.Generic;

namespace SolraVio.Miscellaneous.Tools
{
    /// <summary>
    /// One mediator per message type: colleagues register a callback for a message, and a notice
    /// of that message calls each of them.
    /// </summary>
    public class Mediator<T>
    {
        #region Fields

        private static readonly Mediator<T> _instance = new Mediator<T>();
        private readonly Dictionary<T, List<Action<object>>> _callbacks = new Dictionary<T, List<Action<object>>>();

        #endregion

        #region Properties

        /// <summary>
        /// The mediator of this message type.
        /// </summary>
        public static Mediator<T> Instance
        {
            get { return _instance; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Calls the callback on each later notice of the message.
        /// </summary>
        public void Register(Action<object> callback, T message)
        {
            lock (_callbacks)
            {
                List<Action<object>> callbacks;
                if (!_callbacks.TryGetValue(message, out callbacks))
                {
                    callbacks = new List<Action<object>>();
                    _callbacks.Add(message, callbacks);
                }
                callbacks.Add(callback);
            }
        }

        /// <summary>
        /// Calls every callback registered for the message, in the order of registration, with the
        /// message as argument.
        /// </summary>
        public void NotifyColleagues(T message)
        {
            Action<object>[] callbacks;
            lock (_callbacks)
            {
                List<Action<object>> list;
                if (!_callbacks.TryGetValue(message, out list))
                {
                    return;
                }
                callbacks = list.ToArray();
            }
            foreach (var callback in callbacks)
            {
                callback(message);
            }
        }

        #endregion
    }
}
