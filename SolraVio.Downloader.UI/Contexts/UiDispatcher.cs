/*
 * Adapts a WPF Dispatcher to IDispatcher so callers can queue work for the dispatcher's thread
 * without depending on WPF types.
 */
using System;
using System.Windows.Threading;

namespace SolraVio.Downloader.UI.Contexts
{
    public class UiDispatcher : IDispatcher
    {
        #region Fields
        readonly Dispatcher _dispatcher;
        #endregion

        #region Constructors
        public UiDispatcher(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }
        #endregion

        #region Implementation of IDispatcher
        public void BeginInvoke(Action action)
        {
            // Returns at once; the action runs later on the dispatcher's thread.
            _dispatcher.BeginInvoke(action);
        }
        #endregion
    }
}
