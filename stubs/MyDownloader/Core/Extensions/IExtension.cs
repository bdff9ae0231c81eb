// Stand-in for the MyDownloader library: an extension of the download manager.
namespace MyDownloader.Core.Extensions
{
    /// <summary>
    /// An extension of the download manager.
    /// </summary>
    public interface IExtension
    {
    }
}
