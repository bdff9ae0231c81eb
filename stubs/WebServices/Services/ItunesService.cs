// Part of the stand-in for the remote HTTP services: the iTunes Search API (songs of the catalog
// whose artist, album and title hold every word of the term, paged by limit and offset) and the
// song previews it links to: an M4A clip of the audio of the song's video, made with ffmpeg.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace WebServices
{
    /// <summary>
    /// The search /search?term=T&amp;entity=song&amp;limit=N&amp;offset=M of the stand-in and its
    /// previews /itunes-assets/AudioPreview/ID.plus.aac.p.m4a.
    /// </summary>
    public class ItunesService : IService
    {
        #region Constants

        /// <summary>
        /// The host of the previews.
        /// </summary>
        public const string PreviewHost = "audio-ssl.itunes.apple.com";

        private const string PreviewPath = "/itunes-assets/AudioPreview/";

        private const string PreviewSuffix = ".plus.aac.p.m4a";

        #endregion

        #region Properties

        public string[] Hosts
        {
            get { return new[] { "itunes.apple.com", PreviewHost }; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Answers a search or a preview.
        /// </summary>
        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (host == PreviewHost)
            {
                return path.StartsWith(PreviewPath) && path.EndsWith(PreviewSuffix) && ServePreview(server, context,
                    path.Substring(PreviewPath.Length, path.Length - PreviewPath.Length - PreviewSuffix.Length));
            }
            if (path != "/search")
            {
                return false;
            }
            var query = WebServer.Query(context);
            int limit, offset;
            if (!int.TryParse(query["limit"], out limit))
            {
                limit = 50;
            }
            int.TryParse(query["offset"], out offset);
            var songs = server.Catalog.Tracks
                .Where(t => Catalog.Matches(t.Album.Artist + " " + t.Album.Title + " " + t.Title, query["term"]))
                .Skip(offset).Take(limit)
                .Select(t => Song(server, t)).ToList();
            var answer = new JObject(new JProperty("resultCount", songs.Count), new JProperty("results", new JArray(songs)));
            WebServer.WriteText(context, answer.ToString(), "text/javascript; charset=utf-8");
            return true;
        }

        private static JObject Song(WebServer server, CatalogTrack track)
        {
            var song = new JObject(
                new JProperty("wrapperType", "track"),
                new JProperty("kind", "song"),
                new JProperty("artistName", track.Album.Artist),
                new JProperty("collectionName", track.Album.Title),
                new JProperty("trackName", track.Title),
                new JProperty("trackNumber", track.Album.Tracks.IndexOf(track) + 1),
                new JProperty("trackTimeMillis", track.Duration * 1000),
                new JProperty("releaseDate", track.Album.Year + "-01-01T08:00:00Z"));
            var video = track.Video == null ? null : server.Catalog.FindVideo(track.Video);
            if (video != null && video.HasMedia)
            {
                song.Add("previewUrl", "https://" + PreviewHost + PreviewPath + video.Id + PreviewSuffix);
            }
            return song;
        }

        /// <summary>
        /// Serves the preview of a song: its video's audio from the first second on.
        /// </summary>
        private static bool ServePreview(WebServer server, HttpListenerContext context, string id)
        {
            var video = server.Catalog.FindVideo(id);
            if (video == null || !video.HasMedia)
            {
                return false;
            }
            var file = server.MakeMedia(video.Id + "-preview.m4a", "-ss 1 -i \"" + server.MediaFile(video) + "\" -vn -c:a aac -b:a 64k");
            WebServer.WriteFile(context, file, "audio/x-m4a");
            return true;
        }

        #endregion
    }
}
