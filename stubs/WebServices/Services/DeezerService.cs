// Part of the stand-in for the remote HTTP services: the Deezer API (api.deezer.com, with or
// without the /2.0 prefix): /search?q= (tracks, paged by index and limit), /search/album?q= and
// /album/ID, answering from the catalog. Ids are made from catalog positions: artist 10+i,
// album 1000+i, track album*100+position.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace WebServices
{
    /// <summary>
    /// The Deezer API of the stand-in.
    /// </summary>
    public class DeezerService : IService
    {
        #region Properties

        public string[] Hosts
        {
            get { return new[] { "api.deezer.com" }; }
        }

        #endregion

        #region Methods

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path.StartsWith("/2.0/"))
            {
                path = path.Substring(4);
            }
            var catalog = server.Catalog;
            var query = WebServer.Query(context);
            JObject answer;
            if (path == "/search")
            {
                int index, limit;
                index = int.TryParse(query["index"], out index) ? index : 0;
                limit = int.TryParse(query["limit"], out limit) ? limit : 25;
                // The query is matched word by word against the catalog's artist and title, so
                // Deezer's advanced search syntax such as artist:"name" is not understood here:
                // the field names count as words that must appear, and such a query finds nothing.
                var found = catalog.SearchTracks(query["q"] ?? "");
                answer = new JObject
                {
                    { "data", new JArray(found.Skip(index).Take(limit).Select(t => TrackObject(catalog, t))) },
                    { "total", found.Count }
                };
                if (index + limit < found.Count)
                {
                    answer.Add("next", string.Format("https://api.deezer.com/search?q={0}&index={1}", Uri.EscapeDataString(query["q"]), index + limit));
                }
            }
            else if (path == "/search/album")
            {
                var found = catalog.Albums.Where(a => Catalog.Matches(a.Artist + " " + a.Title, query["q"] ?? "")).ToList();
                answer = new JObject
                {
                    { "data", new JArray(found.Select(a => AlbumObject(catalog, a))) },
                    { "total", found.Count }
                };
            }
            else if (path.StartsWith("/album/"))
            {
                int id;
                var index = int.TryParse(path.Substring(7), out id) ? id - 1000 : -1;
                if (index < 0 || index >= catalog.Albums.Count)
                {
                    answer = new JObject { { "error", new JObject { { "type", "DataException" }, { "message", "no data" }, { "code", 800 } } } };
                }
                else
                {
                    var album = catalog.Albums[index];
                    answer = AlbumObject(catalog, album);
                    // The release date is always the first of January of the catalog year, unlike
                    // Deezer, which gives the album's actual release date.
                    answer.Add("release_date", string.Format("{0}-01-01", album.Year));
                    answer.Add("tracks", new JObject { { "data", new JArray(album.Tracks.Select(t => TrackObject(catalog, t))) } });
                }
            }
            else
            {
                return false;
            }
            WebServer.WriteText(context, answer.ToString(Newtonsoft.Json.Formatting.None), "application/json; charset=utf-8");
            return true;
        }

        private static JObject ArtistObject(Catalog catalog, string name)
        {
            var id = 10 + catalog.Artists.FindIndex(a => a.Name == name);
            return new JObject { { "id", id }, { "name", name }, { "link", "https://www.deezer.com/artist/" + id }, { "type", "artist" } };
        }

        private static JObject AlbumObject(Catalog catalog, CatalogAlbum album)
        {
            var id = 1000 + catalog.Albums.IndexOf(album);
            return new JObject
            {
                { "id", id },
                { "title", album.Title },
                { "link", "https://www.deezer.com/album/" + id },
                { "nb_tracks", album.Tracks.Count },
                { "artist", ArtistObject(catalog, album.Artist) },
                { "type", "album" }
            };
        }

        private static JObject TrackObject(Catalog catalog, CatalogTrack track)
        {
            var albumId = 1000 + catalog.Albums.IndexOf(track.Album);
            var id = albumId * 100 + track.Album.Tracks.IndexOf(track) + 1;
            // Every track is marked readable, whereas Deezer marks tracks that cannot be played as
            // not readable.
            return new JObject
            {
                { "id", id },
                { "readable", true },
                { "title", track.Title },
                { "title_short", track.Title },
                { "link", "https://www.deezer.com/track/" + id },
                { "duration", track.Duration },
                { "artist", ArtistObject(catalog, track.Album.Artist) },
                { "album", new JObject { { "id", albumId }, { "title", track.Album.Title }, { "type", "album" } } },
                { "type", "track" }
            };
        }

        #endregion
    }
}
