/*
 * Completion data for IInfoSearcher.Completed, carrying a HasMoreResults flag that is set at
 * construction.
 */
using System;

namespace SolraVio.Downloader.PluginCommons
{
  public class InfoSearcherCompletedEventArgs : EventArgs
  {
    public readonly bool HasMoreResults;

    public InfoSearcherCompletedEventArgs(bool hasMoreResults)
    {
      HasMoreResults = hasMoreResults;
    }
  }
}
