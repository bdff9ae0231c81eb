// Part of the stand-in for the remote HTTP services: YouTube's watch page. A catalog video's page
// carries the player config (ytplayer.config args) with its muxed stream map
// (url_encoded_fmt_stream_map) and its adaptive one (adaptive_fmts), whose links point at the
// stand-in's media host (YoutubeMediaService); an unknown video gets a page without them.
using System;
using System.Net;
using Newtonsoft.Json;

namespace WebServices
{
    /// <summary>
    /// The watch page /watch?v=ID of the stand-in.
    /// </summary>
    public class YoutubeWatchService : IService
    {
        #region Properties

        public string[] Hosts
        {
            get { return new[] { "www.youtube.com", "youtube.com" }; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Answers the watch page of the video in the query.
        /// </summary>
        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path != "/watch")
            {
                return false;
            }
            var video = server.Catalog.FindVideo(WebServer.Query(context)["v"]);
            if (video == null)
            {
                WebServer.WriteText(context, "<!DOCTYPE html><html><head><title>YouTube</title></head><body>" +
                    "<div id=\"unavailable-message\">This video is unavailable.</div></body></html>");
                return true;
            }
            var signature = YoutubeMediaService.Signature(video);
            var muxed = "itag=18\\u0026url=" + Uri.EscapeDataString(YoutubeMediaService.MediaUrl(video, 18)) +
                        "\\u0026s=" + signature + "\\u0026quality=medium\\u0026type=" +
                        Uri.EscapeDataString("video/mp4; codecs=\"avc1.42001E, mp4a.40.2\"");
            var adaptive = "bitrate=96000\\u0026url=" + Uri.EscapeDataString(YoutubeMediaService.MediaUrl(video, 140)) +
                           "\\u0026s=" + signature + "\\u0026type=" +
                           Uri.EscapeDataString("audio/mp4; codecs=\"mp4a.40.2\"") + "\\u0026itag=140";
            var args = string.Format(
                "\"video_id\": {0}, \"title\": {1}, \"author\": {2}, \"length_seconds\": \"{3}\", " +
                "\"url_encoded_fmt_stream_map\": \"{4}\", \"adaptive_fmts\": \"{5}\"",
                JsonConvert.ToString(video.Id), JsonConvert.ToString(video.Title), JsonConvert.ToString(video.Author),
                video.Duration, muxed, adaptive);
            WebServer.WriteText(context, "<!DOCTYPE html><html><head><title>" + WebUtility.HtmlEncode(video.Title) +
                " - YouTube</title></head><body><div id=\"player\"></div><script>var ytplayer = ytplayer || {};" +
                "ytplayer.config = {\"args\": {" + args + "}};</script></body></html>");
            return true;
        }

        #endregion
    }
}
