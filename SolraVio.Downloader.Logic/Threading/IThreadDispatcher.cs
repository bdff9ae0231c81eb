/*
 * Declares two ways to pass an action to the GUI thread: requesting it and invoking it.
 */
using System;

namespace SolraVio.Downloader.Logic.Threading
{
    /// <summary>
    /// Global request marsheller
    /// </summary>
    public interface IThreadDispatcher
    {
        void RequestGuiThreadAction(Action action);
        void InvokeGuiThreadAction(Action action);
    }
}
