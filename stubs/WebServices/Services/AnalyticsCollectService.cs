// Stand-in for the analytics service's Measurement Protocol collect endpoint: accepts each hit;
// the server's request log keeps them, and Hits reads them back.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Web;

namespace WebServices
{
    /// <summary>
    /// The collect endpoint.
    /// </summary>
    public class AnalyticsCollectService : IService
    {
        private const string Host = "www.google-analytics.com";

        public string[] Hosts
        {
            get { return new[] { Host }; }
        }

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path != "/collect")
            {
                return false;
            }
            WebServer.WriteText(context, string.Empty, "image/gif");
            return true;
        }

        /// <summary>
        /// The fields of every hit the server received, oldest first.
        /// </summary>
        public static List<NameValueCollection> Hits(WebServer server)
        {
            lock (server.Received)
            {
                return server.Received.Where(r => r.Host == Host && r.Path == "/collect")
                    .Select(r => HttpUtility.ParseQueryString(r.Method == "POST" ? r.Body ?? string.Empty : r.Query))
                    .ToList();
            }
        }
    }
}
