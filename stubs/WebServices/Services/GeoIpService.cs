// Stand-in for the maker's geo-IP service: names the catalog's country for the caller's address.
using System.Net;

namespace WebServices
{
    /// <summary>
    /// The country lookup.
    /// </summary>
    public class GeoIpService : IService
    {
        public string[] Hosts
        {
            get { return new[] { "geoip.vendor.example" }; }
        }

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path != "/country")
            {
                return false;
            }
            WebServer.WriteText(context, server.Catalog.Country, "text/plain");
            return true;
        }
    }
}
