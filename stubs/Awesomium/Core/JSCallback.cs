// Stand-in for the Awesomium browser engine (Awesomium.Core): a .NET method called from
// JavaScript through an object made with WebControl.CreateObject.
using System;

namespace Awesomium.Core
{
    /// <summary>
    /// Handles a call from JavaScript.
    /// </summary>
    public delegate void JSCallback(object sender, JSCallbackEventArgs e);

    /// <summary>
    /// The arguments of a call from JavaScript.
    /// </summary>
    public class JSCallbackEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JSCallbackEventArgs"/> class.
        /// </summary>
        public JSCallbackEventArgs(JSValue[] arguments)
        {
            Arguments = arguments;
        }

        /// <summary>
        /// The values the script passed.
        /// </summary>
        public JSValue[] Arguments { get; private set; }
    }
}
