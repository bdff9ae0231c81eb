/*
 * Adds a video id to the inherited query and dispatches itself to visitors as this type.
 */
namespace SolraVio.Downloader.Logic.Search.Requests {
    using System;

    public class YoutubeUrlSearchRequest: GeneralSearchRequest {
        public String VideoId { get; set; }

        public override void Visit(ISearchRequestVisitor visitor) {
            visitor.Visit(this);
        }
    }
}
