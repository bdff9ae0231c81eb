/*
 * Content info that also exposes a Path, for local items.
 */
namespace SolraVio.Downloader.PluginCommons
{
  public interface ILocalContentInfo : IContentInfo
  {
    string Path { get; }
  }
}
