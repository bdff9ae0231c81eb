// Part of the stand-in for the remote HTTP services: the Last.fm web API (ws.audioscrobbler.com/2.0/,
// format=json) answering from the catalog. A call without an api_key is refused (error 10) as the
// service does; each method is one entry of the Methods table, so further methods are added there.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace WebServices
{
    /// <summary>
    /// The Last.fm API of the stand-in.
    /// </summary>
    public class LastFmService : IService
    {
        #region Fields

        private static readonly Dictionary<string, Func<WebServer, NameValueCollection, JObject>> Methods =
            new Dictionary<string, Func<WebServer, NameValueCollection, JObject>>(StringComparer.OrdinalIgnoreCase)
            {
                { "track.search", TrackSearch },
                { "track.getInfo", TrackGetInfo },
                { "album.getInfo", AlbumGetInfo },
                { "artist.getTopTracks", ArtistGetTopTracks },
                { "tag.getTopArtists", TagGetTopArtists },
                { "tag.getTopTracks", TagGetTopTracks }
            };

        #endregion

        #region Properties

        public string[] Hosts
        {
            get { return new[] { "ws.audioscrobbler.com" }; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Answers a call of /2.0/.
        /// </summary>
        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path.TrimEnd('/') != "/2.0")
            {
                return false;
            }
            var query = WebServer.Query(context);
            Func<WebServer, NameValueCollection, JObject> method;
            JObject answer;
            if (string.IsNullOrEmpty(query["api_key"]))
            {
                context.Response.StatusCode = 403;
                answer = Error(10, "Invalid API key - You must be granted a valid key by last.fm");
            }
            else if (!Methods.TryGetValue(query["method"] ?? "", out method))
            {
                context.Response.StatusCode = 400;
                answer = Error(3, "Invalid Method - No method with that name in this package");
            }
            else
            {
                answer = method(server, query);
                if (answer["error"] != null)
                {
                    context.Response.StatusCode = 404;
                }
            }
            WebServer.WriteText(context, answer.ToString(Newtonsoft.Json.Formatting.None), "application/json; charset=utf-8");
            return true;
        }

        /// <summary>
        /// The error answer of the API.
        /// </summary>
        public static JObject Error(int code, string message)
        {
            return new JObject { { "error", code }, { "message", message } };
        }

        /// <summary>
        /// The page address of an artist, or of one of its tracks.
        /// </summary>
        public static string PageUrl(string artist, string track = null)
        {
            var url = "https://www.last.fm/music/" + Uri.EscapeDataString(artist).Replace("%20", "+");
            return track == null ? url : url + "/_/" + Uri.EscapeDataString(track).Replace("%20", "+");
        }

        /// <summary>
        /// The image list (small to mega) of an album or artist picture.
        /// </summary>
        public static JArray Images(string mbid)
        {
            // Picture addresses here come from CoversService by mbid, whereas Last.fm points at
            // its own image server.
            return new JArray(new[] { "small", "medium", "large", "extralarge", "mega" }
                .Select(size => new JObject { { "#text", CoversService.ImageUrl(mbid, size) }, { "size", size } }));
        }

        private static int Number(NameValueCollection query, string name, int value)
        {
            int number;
            return int.TryParse(query[name], out number) && number > 0 ? number : value;
        }

        private static CatalogTrack FindTrack(WebServer server, string artist, string title)
        {
            return server.Catalog.Tracks.FirstOrDefault(t => string.Equals(t.Album.Artist, artist, StringComparison.OrdinalIgnoreCase)
                                                             && string.Equals(t.Title, title, StringComparison.OrdinalIgnoreCase));
        }

        private static JObject ArtistObject(WebServer server, string name)
        {
            var artist = server.Catalog.FindArtist(name);
            return new JObject { { "name", name }, { "mbid", artist != null ? artist.Mbid : "" }, { "url", PageUrl(name) } };
        }

        private static JObject TrackSearch(WebServer server, NameValueCollection query)
        {
            var page = Number(query, "page", 1);
            var limit = Number(query, "limit", 30);
            var found = server.Catalog.SearchTracks(((query["artist"] ?? "") + " " + query["track"]).Trim());
            // Listener counts are a fixed "0" in this stub, whereas Last.fm reports each matching
            // track's real count.
            var tracks = Catalog.Page(found, page, limit).Select(t => new JObject
            {
                { "name", t.Title },
                { "artist", t.Album.Artist },
                { "url", PageUrl(t.Album.Artist, t.Title) },
                { "streamable", "FIXME" },
                { "listeners", "0" },
                { "image", Images(t.Album.Mbid) },
                { "mbid", "" }
            });
            return new JObject
            {
                { "results", new JObject
                    {
                        { "opensearch:Query", new JObject { { "#text", "" }, { "role", "request" }, { "searchTerms", query["track"] }, { "startPage", page.ToString() } } },
                        { "opensearch:totalResults", found.Count.ToString() },
                        { "opensearch:startIndex", ((page - 1) * limit).ToString() },
                        { "opensearch:itemsPerPage", limit.ToString() },
                        { "trackmatches", new JObject { { "track", new JArray(tracks) } } },
                        { "@attr", new JObject { { "for", query["track"] } } }
                    }
                }
            };
        }

        private static JObject TrackGetInfo(WebServer server, NameValueCollection query)
        {
            var track = FindTrack(server, query["artist"], query["track"]);
            if (track == null)
            {
                return Error(6, "Track not found");
            }
            var album = track.Album;
            // The track's listeners and playcount are fixed at "0" in this stub, unlike Last.fm,
            // which gives the track's real counts.
            return new JObject
            {
                { "track", new JObject
                    {
                        { "name", track.Title },
                        { "mbid", "" },
                        { "url", PageUrl(album.Artist, track.Title) },
                        { "duration", (track.Duration * 1000).ToString() },
                        { "listeners", "0" },
                        { "playcount", "0" },
                        { "artist", ArtistObject(server, album.Artist) },
                        { "album", new JObject
                            {
                                { "artist", album.Artist },
                                { "title", album.Title },
                                { "mbid", album.Mbid },
                                { "url", PageUrl(album.Artist) + "/" + Uri.EscapeDataString(album.Title).Replace("%20", "+") },
                                { "image", Images(album.Mbid) },
                                { "@attr", new JObject { { "position", (album.Tracks.IndexOf(track) + 1).ToString() } } }
                            }
                        }
                    }
                }
            };
        }

        private static JObject AlbumGetInfo(WebServer server, NameValueCollection query)
        {
            var album = server.Catalog.FindAlbum(query["artist"], query["album"]);
            if (album == null)
            {
                return Error(6, "Album not found");
            }
            var tracks = album.Tracks.Select((t, i) => new JObject
            {
                { "name", t.Title },
                { "url", PageUrl(album.Artist, t.Title) },
                { "duration", t.Duration },
                { "@attr", new JObject { { "rank", i + 1 } } },
                { "artist", ArtistObject(server, album.Artist) }
            });
            // Album listeners and playcount are fixed at "0" in this stub, whereas Last.fm reports
            // real figures.
            return new JObject
            {
                { "album", new JObject
                    {
                        { "name", album.Title },
                        { "artist", album.Artist },
                        { "mbid", album.Mbid },
                        { "url", PageUrl(album.Artist) + "/" + Uri.EscapeDataString(album.Title).Replace("%20", "+") },
                        { "releasedate", string.Format("    1 Jan {0}, 00:00", album.Year) },
                        { "image", Images(album.Mbid) },
                        { "listeners", "0" },
                        { "playcount", "0" },
                        { "tracks", new JObject { { "track", new JArray(tracks) } } }
                    }
                }
            };
        }

        /// <summary>
        /// The artist's tracks, most viewed video first.
        /// </summary>
        private static JObject ArtistGetTopTracks(WebServer server, NameValueCollection query)
        {
            var artist = server.Catalog.FindArtist(query["artist"]);
            if (artist == null)
            {
                return Error(6, "The artist you supplied could not be found");
            }
            var page = Number(query, "page", 1);
            var limit = Number(query, "limit", 50);
            // Top tracks are ranked by the views of each track's catalog video, with 0 when there
            // is none; Last.fm ranks them by its own play counts.
            var all = server.Catalog.Tracks.Where(t => t.Album.Artist == artist.Name)
                .OrderByDescending(t => t.Video == null || server.Catalog.FindVideo(t.Video) == null ? 0 : server.Catalog.FindVideo(t.Video).Views)
                .ToList();
            var tracks = Catalog.Page(all, page, limit).Select((t, i) => new JObject
            {
                { "name", t.Title },
                { "playcount", "0" },
                { "listeners", "0" },
                { "mbid", "" },
                { "url", PageUrl(artist.Name, t.Title) },
                { "streamable", "0" },
                { "artist", ArtistObject(server, artist.Name) },
                { "image", Images(t.Album.Mbid) },
                { "@attr", new JObject { { "rank", ((page - 1) * limit + i + 1).ToString() } } }
            });
            return new JObject
            {
                { "toptracks", new JObject
                    {
                        { "track", new JArray(tracks) },
                        { "@attr", new JObject
                            {
                                { "artist", artist.Name },
                                { "page", page.ToString() },
                                { "perPage", limit.ToString() },
                                { "totalPages", ((all.Count + limit - 1) / limit).ToString() },
                                { "total", all.Count.ToString() }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// The artists of a tag: those the genre lists, then those carrying the tag.
        /// </summary>
        private static List<string> TagArtists(WebServer server, string tag)
        {
            // A tag's artists come in the genre's list order, then in the catalog's order, unlike
            // Last.fm, which ranks a tag's top artists by popularity.
            var genre = server.Catalog.Genres.FirstOrDefault(g => string.Equals(g.Name, tag, StringComparison.OrdinalIgnoreCase));
            return (genre != null ? genre.Artists : new List<string>())
                .Concat(server.Catalog.Artists.Where(a => a.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase)).Select(a => a.Name))
                .Distinct().ToList();
        }

        private static JObject PageAttributes(string tag, int page, int limit, int total)
        {
            return new JObject
            {
                { "tag", tag }, { "page", page.ToString() }, { "perPage", limit.ToString() },
                { "totalPages", ((total + limit - 1) / limit).ToString() }, { "total", total.ToString() }
            };
        }

        /// <summary>
        /// The tag's artists with their pictures; an artist the catalog doesn't hold has picture
        /// addresses that find no image.
        /// </summary>
        private static JObject TagGetTopArtists(WebServer server, NameValueCollection query)
        {
            var page = Number(query, "page", 1);
            var limit = Number(query, "limit", 50);
            var all = TagArtists(server, query["tag"]);
            var artists = Catalog.Page(all, page, limit).Select((name, i) =>
            {
                var artist = server.Catalog.FindArtist(name);
                return new JObject
                {
                    { "name", name }, { "mbid", artist != null ? artist.Mbid : "" }, { "url", PageUrl(name) }, { "streamable", "0" },
                    { "image", Images(artist != null ? artist.Mbid : "") },
                    { "@attr", new JObject { { "rank", ((page - 1) * limit + i + 1).ToString() } } }
                };
            });
            return new JObject { { "topartists", new JObject { { "artist", new JArray(artists) }, { "@attr", PageAttributes(query["tag"], page, limit, all.Count) } } } };
        }

        /// <summary>
        /// The tracks of the tag's artists, most viewed video first.
        /// </summary>
        private static JObject TagGetTopTracks(WebServer server, NameValueCollection query)
        {
            var page = Number(query, "page", 1);
            var limit = Number(query, "limit", 50);
            var artists = TagArtists(server, query["tag"]);
            // As with artist top tracks, the ranking uses catalog video views, not the Last.fm
            // play counts the real method uses.
            var all = server.Catalog.Tracks.Where(t => artists.Contains(t.Album.Artist))
                .OrderByDescending(t => t.Video == null || server.Catalog.FindVideo(t.Video) == null ? 0 : server.Catalog.FindVideo(t.Video).Views)
                .ToList();
            var tracks = Catalog.Page(all, page, limit).Select((t, i) => new JObject
            {
                { "name", t.Title }, { "duration", t.Duration.ToString() }, { "mbid", "" }, { "url", PageUrl(t.Album.Artist, t.Title) },
                { "artist", ArtistObject(server, t.Album.Artist) }, { "image", Images(t.Album.Mbid) },
                { "@attr", new JObject { { "rank", ((page - 1) * limit + i + 1).ToString() } } }
            });
            return new JObject { { "tracks", new JObject { { "track", new JArray(tracks) }, { "@attr", PageAttributes(query["tag"], page, limit, all.Count) } } } };
        }

        #endregion
    }
}
