/*
 * Holds a free-text query and dispatches itself to visitors as this type.
 */
namespace SolraVio.Downloader.Logic.Search.Requests {
    using System;

    public class GeneralSearchRequest: SearchRequest {
        public String Query { get; set; }
        public override void Visit(ISearchRequestVisitor visitor) {
            visitor.Visit(this);
        }
    }
}
