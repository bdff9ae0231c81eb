// Part of the stand-in for the remote HTTP services: YouTube's media host, serving a catalog
// video's MP4 (itag 18: H.264 video and AAC audio) or its audio alone (itag 140: M4A), with Range.
using System.Linq;
using System.Net;

namespace WebServices
{
    /// <summary>
    /// The media endpoint /videoplayback?id=ID&amp;itag=N&amp;signature=S of the stand-in.
    /// </summary>
    public class YoutubeMediaService : IService
    {
        #region Constants

        /// <summary>
        /// The media host the stand-in's links point at.
        /// </summary>
        public const string MediaHost = "r1---sn-standin.googlevideo.com";

        #endregion

        #region Properties

        public string[] Hosts
        {
            get { return new[] { MediaHost }; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The media link of a video in the given format, without its signature (pages hand the
        /// signature beside the link, as the real site does).
        /// </summary>
        public static string MediaUrl(CatalogVideo video, int itag)
        {
            return string.Format("https://{0}/videoplayback?id={1}&itag={2}", MediaHost, video.Id, itag);
        }

        /// <summary>
        /// The signature a media link of the video must carry.
        /// </summary>
        public static string Signature(CatalogVideo video)
        {
            return "S" + new string(video.Id.Reverse().ToArray()) + "." + video.Id.Length;
        }

        /// <summary>
        /// Serves the media of the video: 404 for an unknown video, one without media or an
        /// unknown format; 403 for a wrong signature.
        /// </summary>
        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path != "/videoplayback")
            {
                return false;
            }
            var query = WebServer.Query(context);
            var video = server.Catalog.FindVideo(query["id"]);
            if (video == null || !video.HasMedia || (query["itag"] != "18" && query["itag"] != "140"))
            {
                context.Response.StatusCode = 404;
                return true;
            }
            if (query["signature"] != Signature(video))
            {
                context.Response.StatusCode = 403;
                return true;
            }
            var file = server.MediaFile(video);
            if (query["itag"] == "140")
            {
                WebServer.WriteFile(context, server.MakeMedia(video.Id + ".m4a", "-i \"" + file + "\" -vn -c:a copy"), "audio/mp4");
            }
            else
            {
                WebServer.WriteFile(context, file, "video/mp4");
            }
            return true;
        }

        #endregion
    }
}
