/*
 * Reuses the inherited Query and differs from its base only in visitor dispatch.
 */
namespace SolraVio.Downloader.Logic.Search.Requests {
    public class TopArtistTracksSearchRequest: GeneralSearchRequest {
        public override void Visit(ISearchRequestVisitor visitor) {
            visitor.Visit(this);
        }
    }
}
