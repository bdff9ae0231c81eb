// Part of the stand-in for the remote HTTP services: a plain file host for the tests of the
// project's own HTTP helper (WebHelper). /page?text=T answers an HTML page holding T,
// /media/ID.mp4 the MP4 of a catalog video (with Range), /flaky?id=X&fail=N answers 503 to the
// first N requests of that query and "ok" after them, /drip?n=N sends N kilobytes 20 ms apart.
using System.Linq;
using System.Net;

namespace WebServices
{
    /// <summary>
    /// The host files.example of the stand-in.
    /// </summary>
    public class EchoService : IService
    {
        public string[] Hosts
        {
            get { return new[] { "files.example" }; }
        }

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            var query = WebServer.Query(context);
            if (path == "/page")
            {
                WebServer.WriteText(context, "<html><body>" + query["text"] + "</body></html>");
                return true;
            }
            if (path.StartsWith("/media/") && path.EndsWith(".mp4"))
            {
                var video = server.Catalog.FindVideo(path.Substring(7, path.Length - 11));
                if (video == null)
                {
                    return false;
                }
                WebServer.WriteFile(context, server.MediaFile(video), "video/mp4");
                return true;
            }
            if (path == "/drip")
            {
                var n = int.Parse(query["n"]);
                context.Response.ContentLength64 = n * 1024;
                for (var i = 0; i < n; i++)
                {
                    context.Response.OutputStream.Write(new byte[1024], 0, 1024);
                    context.Response.OutputStream.Flush();
                    System.Threading.Thread.Sleep(20);
                }
                return true;
            }
            if (path == "/flaky")
            {
                int seen;
                lock (server.Received)
                {
                    seen = server.Received.Count(r => r.Host == host && r.Path == path && r.Query == context.Request.Url.Query);
                }
                if (seen <= int.Parse(query["fail"]))
                {
                    context.Response.StatusCode = 503;
                }
                else
                {
                    WebServer.WriteText(context, "ok", "text/plain");
                }
                return true;
            }
            return false;
        }
    }
}
