// Part of the stand-in for the remote HTTP services: YouTube's search suggestions
// (suggestqueries.google.com/complete/search?client=youtube&ds=yt&q=...): a JSON array of the
// typed text and the lower-cased titles of catalog videos whose words begin with the typed words.
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace WebServices
{
    /// <summary>
    /// The suggestion service of the stand-in.
    /// </summary>
    public class YoutubeSuggestService : IService
    {
        #region Properties

        public string[] Hosts
        {
            get { return new[] { "suggestqueries.google.com" }; }
        }

        #endregion

        #region Methods

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path != "/complete/search")
            {
                return false;
            }
            var typed = WebServer.Query(context)["q"] ?? "";
            var suggestions = server.Catalog.Videos.Where(v => LastFmSiteService.BeginsWords(v.Title, typed))
                .Take(10)
                .Select(v => new JArray(v.Title.ToLowerInvariant(), 0, new JArray()));
            var answer = new JArray(typed, new JArray(suggestions), new JObject { { "k", 1 } });
            WebServer.WriteText(context, answer.ToString(Newtonsoft.Json.Formatting.None), "text/javascript; charset=utf-8");
            return true;
        }

        #endregion
    }
}
