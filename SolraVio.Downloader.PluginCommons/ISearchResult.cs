/*
 * Results is observable, so listeners see each track a search adds.
 */
using System.Collections.ObjectModel;

namespace SolraVio.Downloader.PluginCommons
{
  public interface ISearchResult
  {
    ObservableCollection<ITrack> Results { get; }
  }
}
