// Part of the stand-in for the remote HTTP services: the Last.fm web site (www.last.fm). For now
// its search autocomplete (/search/autocomplete?q=...), answering artists, albums, tracks and
// tags of the catalog whose words begin with the typed words; further pages go in Handle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace WebServices
{
    /// <summary>
    /// The Last.fm site of the stand-in.
    /// </summary>
    public class LastFmSiteService : IService
    {
        #region Properties

        public string[] Hosts
        {
            get { return new[] { "www.last.fm", "last.fm" }; }
        }

        #endregion

        #region Methods

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path == "/search/autocomplete")
            {
                WebServer.WriteText(context, Autocomplete(server.Catalog, WebServer.Query(context)["q"] ?? "").ToString(Newtonsoft.Json.Formatting.None),
                    "application/json; charset=utf-8");
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when each typed word begins a word of the text, ignoring case and punctuation.
        /// </summary>
        public static bool BeginsWords(string text, string typed)
        {
            var words = Words(text);
            var typedWords = Words(typed);
            return typedWords.Length > 0 && typedWords.All(t => words.Any(w => w.StartsWith(t, StringComparison.Ordinal)));
        }

        private static string[] Words(string text)
        {
            return new string((text ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static JObject Autocomplete(Catalog catalog, string typed)
        {
            var docs = new List<JObject>();
            docs.AddRange(catalog.Artists.Where(a => BeginsWords(a.Name, typed))
                .Select(a => new JObject { { "artist", a.Name }, { "restype", 6 }, { "weight", a.Listeners } }));
            docs.AddRange(catalog.Albums.Where(a => BeginsWords(a.Artist + " " + a.Title, typed))
                .Select(a => new JObject { { "album", a.Title }, { "artist", a.Artist }, { "restype", 8 } }));
            docs.AddRange(catalog.Tracks.Where(t => BeginsWords(t.Album.Artist + " " + t.Title, typed))
                .Select(t => new JObject { { "track", t.Title }, { "artist", t.Album.Artist }, { "duration", t.Duration }, { "restype", 9 } }));
            docs.AddRange(catalog.Genres.Where(g => BeginsWords(g.Name, typed))
                .Select(g => new JObject { { "tag", g.Name }, { "restype", 32 } }));
            return new JObject
            {
                { "response", new JObject { { "numFound", docs.Count }, { "start", 0 }, { "docs", new JArray(docs.Take(20)) } } }
            };
        }

        #endregion
    }
}
