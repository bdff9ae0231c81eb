/*
 * Search services the UI works with: info searching, cover validation, genre info, suggestions,
 * Last.fm availability and video id extraction. The history context reuses this shape, so an
 * implementation does not have to set every member.
 */
using SolraVio.Downloader.Logic.Covers;
using SolraVio.Downloader.Logic.Images;
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.Logic.Suggestions.Base;
using SolraVio.Downloader.UI.Search;
using SolraVio.Downloader.UI.Search.GenreInfo;
using SolraVio.Downloader.UI.Sharing;
using SolraVio.Downloader.UI.Tools;
using SolraVio.Downloader.Logic.Search.LastFm;

namespace SolraVio.Downloader.UI.Contexts
{
    public interface ISearchContext
    {
        IInfoSearchController InfoSearchController { get; }
        IAlbumCoverValidator CoverValidator { get; }
        IGenreInfoLoader GenreInfoLoader { get; }
        ISuggestor Suggestor { get; }
        ServiceAvailabilityChecker LastFmAvailabilityChecker { get; }
        IVideoIdExtractor VideoIdExtractor { get; }
    }
}
