// Stand-in for the maker's product-settings file: serves the catalog's product settings as the
// JSON object of text values the program reads.
using System.Net;
using Newtonsoft.Json;

namespace WebServices
{
    /// <summary>
    /// The product-settings file.
    /// </summary>
    public class ProductSettingsService : IService
    {
        public string[] Hosts
        {
            get { return new[] { "settings.vendor.example" }; }
        }

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path != "/settings/product_settings.json")
            {
                return false;
            }
            WebServer.WriteText(context, JsonConvert.SerializeObject(server.Catalog.ProductSettings), "application/json");
            return true;
        }
    }
}
