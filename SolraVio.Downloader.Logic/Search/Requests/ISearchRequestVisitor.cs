/*
 * Visitor over search request types, with one Visit overload per request class, including base
 * SearchRequest; C# picks the overload from the argument's compile-time type.
 */
namespace SolraVio.Downloader.Logic.Search.Requests
{
    public interface ISearchRequestVisitor
    {
        void Visit(SearchRequest searchRequest);

        void Visit(AlbumSearchRequest searchRequest);

        void Visit(ContinueSearchRequest searchRequest);

        void Visit(GeneralSearchRequest searchRequest);

        void Visit(TopArtistTracksContinueSearchRequest searchRequest);

        void Visit(TopArtistTracksSearchRequest searchRequest);

        void Visit(YoutubeUrlSearchRequest searchRequest);
    }
}
