/*
 * Declares a settable SearchResult and an IsEnabled flag, both read-write.
 */
using SolraVio.Downloader.Logic.Models;

namespace SolraVio.Downloader.Logic.Covers
{
    public interface IAlbumCoverValidator
    {
        SearchResult SearchResult { get; set; }
        bool IsEnabled { get; set; } 
    }
}
