// Part of the stand-in for the remote HTTP services: the mobile site of zaycev.net as 009's
// ZvukoffContentSearcher reads it. /search.html sets the session cookie; with it,
// /mobile/tracks/search/?query_search=Q&page=P&items=N lists the catalog tracks matching Q as
// <li data-trackid="ID"> items, and /download/url?id=ID answers {"url":"http://..."} with the
// track's MP3 link.
using System;
using System.Linq;
using System.Net;
using System.Text;

namespace WebServices
{
    /// <summary>
    /// The host m.zaycev.net of the stand-in.
    /// </summary>
    public class ZaycevService : IService
    {
        private const string SessionCookie = "zsession";

        public string[] Hosts
        {
            get { return new[] { "m.zaycev.net" }; }
        }

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            var query = WebServer.Query(context);
            if (path == "/search.html")
            {
                context.Response.AppendCookie(new Cookie(SessionCookie, Guid.NewGuid().ToString("N"), "/"));
                WebServer.WriteText(context, "<html><body><form action=\"/search.html\"><input name=\"query_search\" value=\"" +
                    WebUtility.HtmlEncode(query["query_search"]) + "\"></form></body></html>");
                return true;
            }
            if (path != "/mobile/tracks/search/" && path != "/download/url")
            {
                return false;
            }
            if (context.Request.Cookies[SessionCookie] == null)
            {
                context.Response.StatusCode = 403;
                return true;
            }
            if (path == "/download/url")
            {
                var track = server.Catalog.Tracks.FirstOrDefault(t => t.Video == query["id"]);
                var video = track == null ? null : server.Catalog.FindVideo(track.Video);
                if (video == null)
                {
                    context.Response.StatusCode = 404;
                    return true;
                }
                WebServer.WriteText(context, "{\"url\":\"" + AudioFileService.AudioUrl(AudioFileService.ZaycevHost, video) + "\"}", "application/json");
                return true;
            }
            var tracks = Catalog.Page(server.Catalog.SearchTracks(query["query_search"]), int.Parse(query["page"] ?? "1"), int.Parse(query["items"] ?? "9"));
            var html = new StringBuilder("<html><body><ul class=\"tracks\">");
            foreach (var track in tracks)
            {
                html.AppendFormat("<li data-trackid=\"{0}\" data-duration=\"{1}\"><span class=\"artist\">{2}</span> &ndash; <span class=\"title\">{3}</span></li>",
                    track.Video, track.Duration, WebUtility.HtmlEncode(track.Album.Artist), WebUtility.HtmlEncode(track.Title));
            }
            WebServer.WriteText(context, html.Append("</ul></body></html>").ToString());
            return true;
        }
    }
}
