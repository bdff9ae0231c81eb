/*
 * Queues an action on a dispatcher without waiting for it.
 */
using System;

namespace SolraVio.Downloader.UI.Contexts
{
    public interface IDispatcher
    {
        void BeginInvoke(Action action);
    }
}
