// Part of the stand-in for the remote HTTP services: the image host of Last.fm covers and artist
// pictures (lastfm.freetls.fastly.net/i/u/<size>/<mbid>.png). Each catalog album or artist has a
// square PNG in each size, one colour per picture, made with ffmpeg on first use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace WebServices
{
    /// <summary>
    /// The cover images of the stand-in.
    /// </summary>
    public class CoversService : IService
    {
        #region Fields

        private const string Host = "lastfm.freetls.fastly.net";

        /// <summary>
        /// The path segment and the pixel width of each size name of the API.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, int>> Sizes = new Dictionary<string, KeyValuePair<string, int>>
        {
            { "small", new KeyValuePair<string, int>("34s", 34) },
            { "medium", new KeyValuePair<string, int>("64s", 64) },
            { "large", new KeyValuePair<string, int>("174s", 174) },
            { "extralarge", new KeyValuePair<string, int>("300x300", 300) },
            { "mega", new KeyValuePair<string, int>("300x300", 300) }
        };

        #endregion

        #region Properties

        public string[] Hosts
        {
            get { return new[] { Host }; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The address of the picture of a catalog album or artist in a size of the API ("small"
        /// to "mega").
        /// </summary>
        public static string ImageUrl(string mbid, string size)
        {
            return string.Format("https://{0}/i/u/{1}/{2}.png", Host, Sizes[size].Key, mbid);
        }

        /// <summary>
        /// Answers /i/u/SIZE/MBID.png.
        /// </summary>
        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            var match = Regex.Match(path, @"^/i/u/([^/]+)/([0-9a-f-]+)\.png$");
            if (!match.Success)
            {
                return false;
            }
            var size = Sizes.Values.FirstOrDefault(s => s.Key == match.Groups[1].Value);
            var mbid = match.Groups[2].Value;
            if (size.Key == null || (server.Catalog.Albums.All(a => a.Mbid != mbid) && server.Catalog.Artists.All(a => a.Mbid != mbid)))
            {
                return false;
            }
            var colour = (mbid.GetHashCode() & 0xFFFFFF).ToString("x6");
            var file = server.MakeMedia(string.Format("cover-{0}-{1}.png", mbid, size.Value),
                string.Format("-f lavfi -i color=c=0x{0}:s={1}x{1} -frames:v 1", colour, size.Value));
            WebServer.WriteFile(context, file, "image/png");
            return true;
        }

        #endregion
    }
}
