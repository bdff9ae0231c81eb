// Stand-in for the maker's diagnostics endpoint: accepts posted parsing-issue reports; the
// server's request log keeps them.
using System.Net;

namespace WebServices
{
    /// <summary>
    /// The diagnostics endpoint.
    /// </summary>
    public class DiagnosticsService : IService
    {
        public string[] Hosts
        {
            get { return new[] { "analytics.vendor.example" }; }
        }

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (!path.StartsWith("/api/v2.0/diagnostics/"))
            {
                return false;
            }
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
                return true;
            }
            WebServer.WriteText(context, "{}", "application/json");
            return true;
        }
    }
}
