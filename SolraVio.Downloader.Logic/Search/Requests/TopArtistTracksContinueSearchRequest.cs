/*
 * Continues a top-artist-tracks search; visitors receive it as this type.
 */
namespace SolraVio.Downloader.Logic.Search.Requests {
    public class TopArtistTracksContinueSearchRequest: ContinueSearchRequest {
        public override void Visit(ISearchRequestVisitor visitor) {
            visitor.Visit(this);
        }
    }
}
