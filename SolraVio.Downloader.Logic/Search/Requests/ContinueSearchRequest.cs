/*
 * A request without data, dispatched to visitors by its own type.
 */
namespace SolraVio.Downloader.Logic.Search.Requests {
    public class ContinueSearchRequest: SearchRequest {
        public override void Visit(ISearchRequestVisitor visitor) {
            visitor.Visit(this);
        }
    }
}
