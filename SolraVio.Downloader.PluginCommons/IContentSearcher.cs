/*
 * Contract for finding content for one ITrack. Completed and ErrorOccured pass the searcher and
 * track back, so one handler can serve several searchers.
 */
using System;
using System.Collections.Generic;

namespace SolraVio.Downloader.PluginCommons {
  public interface IContentSearcher {
    void Start(ITrack track);
    void Stop();

    bool IsSearching { get; }

    event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
    event EventHandler Cancelled;
    event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;
  }
}
