/*
 * Root object through which the UI reaches every context; it is disposable so an implementation
 * can release what its contexts hold.
 */
using System;

namespace SolraVio.Downloader.UI.Contexts
{
    public interface IApplicationContext : IDisposable
    {
        IGlobalContext GlobalContext { get; }
        ISearchContext SearchContext { get; }
        IDownloadContext DownloadContext { get; }
        IPlaybackContext PlaybackContext { get; }
        IHistoryContext HistoryContext { get; }
    }
}
