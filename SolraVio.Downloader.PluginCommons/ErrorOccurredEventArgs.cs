/*
 * Wraps an exception as EventArgs for IInfoSearcher's standard ErrorOccurred event.
 */
using System;

namespace SolraVio.Downloader.PluginCommons
{
  public class ErrorOccurredEventArgs : EventArgs
  {
    public readonly Exception Exception;

    public ErrorOccurredEventArgs(Exception exception)
    {
      Exception = exception;
    }
  }
}
