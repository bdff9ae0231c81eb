// Stand-in for the maker's update service: names the newest version of an application from the
// catalog's Updates and serves the online installer (a small non-executable file naming that
// version and the language asked for: starting an installer is Windows-only).
using System.Linq;
using System.Net;

namespace WebServices
{
    /// <summary>
    /// The update check and the online installer download.
    /// </summary>
    public class UpdateService : IService
    {
        public string[] Hosts
        {
            get { return new[] { "update.vendor.example" }; }
        }

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            var query = WebServer.Query(context);
            if (path == "/check")
            {
                string version;
                if (query["app"] == null || !server.Catalog.Updates.TryGetValue(query["app"], out version))
                {
                    context.Response.StatusCode = 404;
                    return true;
                }
                WebServer.WriteText(context, version, "text/plain");
                return true;
            }
            if (path == "/download/online_installer.exe")
            {
                var versions = string.Join(", ", server.Catalog.Updates.Select(u => u.Key + " " + u.Value));
                WebServer.WriteText(context, "Online installer (" + query["lang"] + "): " + versions, "application/octet-stream");
                return true;
            }
            return false;
        }
    }
}
