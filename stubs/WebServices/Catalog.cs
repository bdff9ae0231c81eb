// Part of the stand-in for the remote HTTP services: the catalog the stood-in services answer
// from (catalog.json beside the assembly), and the searches they share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace WebServices
{
    /// <summary>
    /// Artists, albums, tracks, genres and videos known to the stand-in services.
    /// </summary>
    public class Catalog
    {
        public List<CatalogArtist> Artists = new List<CatalogArtist>();
        public List<CatalogAlbum> Albums = new List<CatalogAlbum>();
        public List<CatalogGenre> Genres = new List<CatalogGenre>();
        public List<CatalogVideo> Videos = new List<CatalogVideo>();

        /// <summary>
        /// The maker's product settings, as its settings file serves them.
        /// </summary>
        public Dictionary<string, string> ProductSettings = new Dictionary<string, string>();

        /// <summary>
        /// The newest version of each of the maker's applications, by application name.
        /// </summary>
        public Dictionary<string, string> Updates = new Dictionary<string, string>();

        /// <summary>
        /// The country the geo-IP service finds for this machine's address.
        /// </summary>
        public string Country;
        /// <summary>The Last.fm API keys the key configuration hands out.</summary>
        public List<string> LastFmKeys = new List<string>();

        /// <summary>
        /// Loads catalog.json from the folder of this assembly.
        /// </summary>
        public static Catalog Load()
        {
            var file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Catalog).Assembly.CodeBase).LocalPath), "catalog.json");
            var catalog = JsonConvert.DeserializeObject<Catalog>(File.ReadAllText(file));
            foreach (var album in catalog.Albums)
            {
                foreach (var track in album.Tracks)
                {
                    track.Album = album;
                }
            }
            return catalog;
        }

        /// <summary>
        /// Every track of every album.
        /// </summary>
        public IEnumerable<CatalogTrack> Tracks
        {
            get { return Albums.SelectMany(a => a.Tracks); }
        }

        /// <summary>
        /// Tracks whose artist and title hold every word of the query, in catalog order.
        /// </summary>
        public List<CatalogTrack> SearchTracks(string query)
        {
            return Tracks.Where(t => Matches(t.Album.Artist + " " + t.Title, query)).ToList();
        }

        /// <summary>
        /// Artists whose name holds every word of the query.
        /// </summary>
        public List<CatalogArtist> SearchArtists(string query)
        {
            return Artists.Where(a => Matches(a.Name, query)).ToList();
        }

        /// <summary>
        /// Videos whose title holds every word of the query, in catalog order.
        /// </summary>
        public List<CatalogVideo> SearchVideos(string query)
        {
            return Videos.Where(v => Matches(v.Title, query)).ToList();
        }

        public CatalogArtist FindArtist(string name)
        {
            return Artists.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public CatalogAlbum FindAlbum(string artist, string title)
        {
            return Albums.FirstOrDefault(a => string.Equals(a.Artist, artist, StringComparison.OrdinalIgnoreCase)
                                              && string.Equals(a.Title, title, StringComparison.OrdinalIgnoreCase));
        }

        public CatalogVideo FindVideo(string id)
        {
            return Videos.FirstOrDefault(v => v.Id == id);
        }

        /// <summary>
        /// True when the text holds every word of the query, ignoring case and punctuation.
        /// </summary>
        public static bool Matches(string text, string query)
        {
            var words = Words(query);
            var have = new HashSet<string>(Words(text));
            return words.Length > 0 && words.All(have.Contains);
        }

        private static string[] Words(string text)
        {
            return new string((text ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// One page (1-based) of a list.
        /// </summary>
        public static List<T> Page<T>(List<T> items, int page, int limit)
        {
            return items.Skip(Math.Max(0, page - 1) * limit).Take(limit).ToList();
        }
    }

    public class CatalogArtist
    {
        public string Name;
        public string Mbid;
        public int Listeners;
        public List<string> Tags = new List<string>();
    }

    public class CatalogAlbum
    {
        public string Artist;
        public string Title;
        public string Mbid;
        public int Year;
        public List<CatalogTrack> Tracks = new List<CatalogTrack>();
    }

    public class CatalogTrack
    {
        public string Title;
        /// <summary>Seconds.</summary>
        public int Duration;
        /// <summary>The id of the track's video.</summary>
        public string Video;
        [JsonIgnore]
        public CatalogAlbum Album;
    }

    public class CatalogGenre
    {
        public string Name;
        public List<string> Artists = new List<string>();
    }

    public class CatalogVideo
    {
        public string Id;
        public string Title;
        public string Author;
        /// <summary>Seconds.</summary>
        public int Duration;
        /// <summary>The frequency of the tone its audio carries, in Hz.</summary>
        public int Tone;
        public int Views;
        /// <summary>False for a video whose media file is gone.</summary>
        public bool HasMedia = true;
        /// <summary>The video's tags, which the GData feed also searches.</summary>
        public List<string> Keywords = new List<string>();
    }
}
