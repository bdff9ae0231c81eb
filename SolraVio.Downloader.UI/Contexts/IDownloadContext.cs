/*
 * Download services exposed to the UI: the download manager, its protocol extensions, the content
 * load controller, the cover downloader and download state tracking.
 */
using System.Collections.Generic;
using SolraVio.Downloader.Logic.Covers;
using SolraVio.Downloader.Logic.Search;
using MyDownloader.Core;
using MyDownloader.Core.Extensions;
using SolraVio.Downloader.UI.Tools;

namespace SolraVio.Downloader.UI.Contexts
{
    public interface IDownloadContext
    {
        IDownloadManager DownloadManager { get; }
        List<IExtension> Extension { get; }
        IContentLoadController ContentLoadController { get; }
        IAlbumCoverDownloader AlbumCoverDownloader { get; }
        DownloadStateController DownloadStateController { get; }
    }
}
