/*
 * Carries an album query (album name, artist and its tracks) and passes itself to the visitor
 * overload matching its own type.
 */
namespace SolraVio.Downloader.Logic.Search.Requests {
    using System;
    using System.Collections.Generic;
    using SolraVio.Downloader.PluginCommons;

    public class AlbumSearchRequest: SearchRequest {
        public String Album { get; set; }
        public IEnumerable<ITrack> Tracks { get; set; }
        public String Artist { get; set; }

        public override void Visit(ISearchRequestVisitor visitor) {
            visitor.Visit(this);
        }
    }
}
