// Part of the stand-in for the remote HTTP services: the online configuration that hands the
// downloader its Last.fm API keys (static.dravoto.com/frm/configs/lastfm_keys.json), holding the
// catalog's keys.
using System.Net;
using Newtonsoft.Json.Linq;

namespace WebServices
{
    /// <summary>
    /// The Last.fm key configuration of the stand-in.
    /// </summary>
    public class LastFmKeysService : IService
    {
        #region Properties

        public string[] Hosts
        {
            get { return new[] { "static.dravoto.com" }; }
        }

        #endregion

        #region Methods

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path != "/frm/configs/lastfm_keys.json")
            {
                return false;
            }
            var answer = new JObject { { "keys", new JArray(server.Catalog.LastFmKeys) } };
            WebServer.WriteText(context, answer.ToString(Newtonsoft.Json.Formatting.None), "application/json");
            return true;
        }

        #endregion
    }
}
