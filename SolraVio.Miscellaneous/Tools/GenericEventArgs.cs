using System;

namespace SolraVio.Miscellaneous.Tools
{
    /// <summary>
    /// Event arguments carrying one value.
    /// </summary>
    public class GenericEventArgs<T> : EventArgs
    {
        #region Constructor

        /// <summary>
        /// Creates the arguments for a value.
        /// </summary>
        public GenericEventArgs(T data)
        {
            Data = data;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The value the event carries.
        /// </summary>
        public T Data { get; private set; }

        #endregion
    }
}
