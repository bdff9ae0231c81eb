// Part of the stand-in for the remote HTTP services: YouTube's get_video_info. The answer is a
// query string (form-encoded, '+' for a space) whose player_response holds the JSON of the video's
// details; an unknown video gets status=fail without it.
using System.Net;
using System.Web;
using Newtonsoft.Json.Linq;

namespace WebServices
{
    /// <summary>
    /// The video info /get_video_info?video_id=ID of the stand-in.
    /// </summary>
    public class YoutubeVideoInfoService : IService
    {
        #region Properties

        public string[] Hosts
        {
            get { return new[] { "www.youtube.com" }; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Answers the info of the video in the query.
        /// </summary>
        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path != "/get_video_info")
            {
                return false;
            }
            var id = WebServer.Query(context)["video_id"];
            var video = server.Catalog.FindVideo(id);
            if (video == null)
            {
                WebServer.WriteText(context, "status=fail&errorcode=150&reason=" + HttpUtility.UrlEncode("This video is unavailable.") +
                    "&video_id=" + HttpUtility.UrlEncode(id), "application/x-www-form-urlencoded");
                return true;
            }
            var playerResponse = new JObject(
                new JProperty("playabilityStatus", new JObject(new JProperty("status", "OK"))),
                new JProperty("videoDetails", new JObject(
                    new JProperty("videoId", video.Id),
                    new JProperty("title", video.Title),
                    new JProperty("lengthSeconds", video.Duration.ToString()),
                    new JProperty("author", video.Author),
                    new JProperty("viewCount", video.Views.ToString()))));
            WebServer.WriteText(context, "status=ok&video_id=" + HttpUtility.UrlEncode(video.Id) +
                "&title=" + HttpUtility.UrlEncode(video.Title) + "&length_seconds=" + video.Duration +
                "&author=" + HttpUtility.UrlEncode(video.Author) +
                "&player_response=" + HttpUtility.UrlEncode(playerResponse.ToString(Newtonsoft.Json.Formatting.None)),
                "application/x-www-form-urlencoded");
            return true;
        }

        #endregion
    }
}
