// Part of the stand-in for the remote HTTP services: the iTunes Search API
// (itunes.apple.com/search?term=...&entity=song, paged by limit and offset): the catalog songs
// whose artist, album and title hold every word of the term, in iTunes' result format.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace WebServices
{
    /// <summary>
    /// The iTunes search of the stand-in.
    /// </summary>
    public class ItunesService : IService
    {
        #region Properties

        public string[] Hosts
        {
            get { return new[] { "itunes.apple.com" }; }
        }

        #endregion

        #region Methods

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path != "/search")
            {
                return false;
            }
            var catalog = server.Catalog;
            var query = WebServer.Query(context);
            int limit, offset;
            limit = int.TryParse(query["limit"], out limit) ? Math.Min(limit, 200) : 50;
            offset = int.TryParse(query["offset"], out offset) ? offset : 0;
            var country = (query["country"] ?? "us").ToUpperInvariant();
            var songs = catalog.Tracks.Where(t => Catalog.Matches(t.Album.Artist + " " + t.Album.Title + " " + t.Title, query["term"] ?? ""))
                .Skip(offset).Take(limit)
                .Select(t => Song(catalog, t, country == "US" ? "USA" : country))
                .ToList();
            var answer = new JObject { { "resultCount", songs.Count }, { "results", new JArray(songs) } };
            WebServer.WriteText(context, answer.ToString(Newtonsoft.Json.Formatting.None), "text/javascript; charset=utf-8");
            return true;
        }

        /// <summary>
        /// The result entry of a song.
        /// </summary>
        public static JObject Song(Catalog catalog, CatalogTrack track, string country)
        {
            var album = track.Album;
            var artist = catalog.FindArtist(album.Artist);
            var artistId = 900000 + catalog.Artists.IndexOf(artist);
            var collectionId = 910000 + catalog.Albums.IndexOf(album);
            var trackId = collectionId * 100 + album.Tracks.IndexOf(track) + 1;
            return new JObject
            {
                { "wrapperType", "track" },
                { "kind", "song" },
                { "artistId", artistId },
                { "collectionId", collectionId },
                { "trackId", trackId },
                { "artistName", album.Artist },
                { "collectionName", album.Title },
                { "trackName", track.Title },
                { "collectionCensoredName", album.Title },
                { "trackCensoredName", track.Title },
                { "trackViewUrl", string.Format("https://music.apple.com/us/album/{0}?i={1}", collectionId, trackId) },
                { "artworkUrl100", CoversService.ImageUrl(album.Mbid, "large") },
                { "releaseDate", string.Format("{0}-01-01T08:00:00Z", album.Year) },
                { "trackCount", album.Tracks.Count },
                { "trackNumber", album.Tracks.IndexOf(track) + 1 },
                { "trackTimeMillis", track.Duration * 1000 },
                { "country", country },
                { "currency", "USD" },
                { "primaryGenreName", artist != null && artist.Tags.Count > 0 ? artist.Tags[0] : "Music" },
                { "isStreamable", true }
            };
        }

        #endregion
    }
}
