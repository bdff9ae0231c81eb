// Part of the stand-in for the remote HTTP services: vpleer.ru as 009's VplayerContentSearcher
// reads it. /music/QUERY/ lists the catalog videos matching the query ("Artist - Title" split into
// the ausong and auname spans, the length as m:ss), each with a play link /mp3/ID that redirects
// (302) to the video's MP3 on the audio host.
using System;
using System.Linq;
using System.Net;
using System.Text;

namespace WebServices
{
    /// <summary>
    /// The host vpleer.ru of the stand-in.
    /// </summary>
    public class VpleerService : IService
    {
        public string[] Hosts
        {
            get { return new[] { "vpleer.ru" }; }
        }

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path.StartsWith("/mp3/"))
            {
                var video = server.Catalog.FindVideo(path.Substring(5));
                if (video == null)
                {
                    return false;
                }
                context.Response.StatusCode = 302;
                context.Response.AddHeader("Location", AudioFileService.AudioUrl(AudioFileService.VkHost, video));
                return true;
            }
            if (!path.StartsWith("/music/"))
            {
                return false;
            }
            context.Response.AppendCookie(new Cookie("vpsession", Guid.NewGuid().ToString("N"), "/"));
            var keyword = Uri.UnescapeDataString(path.Substring(7).TrimEnd('/'));
            var html = new StringBuilder("<html><body><ul class=\"playlist\">");
            foreach (var video in server.Catalog.SearchVideos(keyword).Where(v => v.Title.Contains(" - ")))
            {
                var dash = video.Title.IndexOf(" - ", StringComparison.Ordinal);
                html.AppendFormat("<li id=\"audio{0}\" class=\"music\">\n<div class=\"play\"><a href=\"#\" onclick=\"return play('{0}', '/mp3/{0}?ts=1&amp;from=search', 1)\"></a></div>\n" +
                                  "<div class=\"info\"><span class=\"ausong\"><b>{1}</b></span> &ndash; <span class=\"auname\">{2}</span></div>\n" +
                                  "<div class=\"time\">{3}:{4:00}</div>\n<div class=\"lyrics\"></div>\n</li>\n",
                    video.Id, WebUtility.HtmlEncode(video.Title.Substring(0, dash)), WebUtility.HtmlEncode(video.Title.Substring(dash + 3)),
                    video.Duration / 60, video.Duration % 60);
            }
            WebServer.WriteText(context, html.Append("</ul></body></html>").ToString());
            return true;
        }
    }
}
