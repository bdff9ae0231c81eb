// Stand-in for the maker's track-sharing service (www.musicshare.example/share/get_url.php): it keeps
// each shared track (artist, track, album, year, duration, video id, cover) and answers with the
// address of its share page; sharing the same track again gives the same address.
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace WebServices
{
    /// <summary>
    /// The share-link service.
    /// </summary>
    public class ShareService : IService
    {
        #region Fields

        private static readonly string[] Fields = { "artist_name", "track_name", "album_name", "album_year", "duration", "video_id", "cover_url" };
        private readonly List<string> _sharedTracks = new List<string>();

        #endregion

        #region Properties

        public string[] Hosts
        {
            get { return new[] { "www.musicshare.example" }; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Answers /share/get_url.php with the share page of the track; a track without artist,
        /// name or video is refused.
        /// </summary>
        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path != "/share/get_url.php")
            {
                return false;
            }
            var query = WebServer.Query(context);
            if (string.IsNullOrEmpty(query["artist_name"]) || string.IsNullOrEmpty(query["track_name"]) || string.IsNullOrEmpty(query["video_id"]))
            {
                context.Response.StatusCode = 400;
                return true;
            }
            var track = string.Join("\n", Fields.Select(f => query[f]));
            int id;
            lock (_sharedTracks)
            {
                id = _sharedTracks.IndexOf(track) + 1;
                if (id == 0)
                {
                    _sharedTracks.Add(track);
                    id = _sharedTracks.Count;
                }
            }
            WebServer.WriteText(context, "http://www.musicshare.example/?id=" + id, "text/plain");
            return true;
        }

        #endregion
    }
}
