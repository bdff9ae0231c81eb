using System;

namespace SolraVio.Downloader.PluginCommons
{
  public enum SearchType
  {
    Incremental,
    Album,
    TopArtistTracks
  }

  /// <summary>
  /// Fills an ISearchResult with tracks; an Initialize overload must be called before Start.
  /// </summary>
  public interface IInfoSearcher
  {
    /// <summary>
    /// Initializes search
    /// </summary>
    /// <returns>Search result object where tracks will be found</returns>
    ISearchResult Initialize(string query, ISearchResult previousSearchResult = null);

    /// <summary>
    /// Initializes search
    /// </summary>
    /// <returns>Search result object where tracks will be found</returns>
    ISearchResult Initialize(string artist, string album, System.Collections.Generic.IEnumerable<ITrack> currentAlbumTracks);

    /// <summary>
    /// Initializes search
    /// </summary>
    /// <returns>Search result object where tracks will be found</returns>
    ISearchResult Initialize(string artist, SearchType searchType, ISearchResult previousSearchResult = null);

    void Start();
    void Stop();

    bool IsSearching { get; }

    /// <summary>
    /// Raised when a search run ends; HasMoreResults tells whether Start may fetch more.
    /// </summary>
    event EventHandler<InfoSearcherCompletedEventArgs> Completed;
    event EventHandler Cancelled;
    event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;
  }
}
