// Part of the stand-in for the remote HTTP services: YouTube's search results page
// (www.youtube.com/results?search_query=...). Like the real page it carries the results as the
// ytInitialData script: an itemSectionRenderer of videoRenderer entries (id, title, channel,
// length, views, watch link) followed by a continuationItemRenderer. The videos are the catalog
// videos whose title holds every searched word, at most 20.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace WebServices
{
    /// <summary>
    /// The results page of the stand-in.
    /// </summary>
    public class YoutubeResultsService : IService
    {
        #region Properties

        public string[] Hosts
        {
            get { return new[] { "www.youtube.com" }; }
        }

        #endregion

        #region Methods

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path != "/results")
            {
                return false;
            }
            var query = WebServer.Query(context)["search_query"] ?? "";
            var videos = server.Catalog.SearchVideos(query).Take(20).ToList();
            var data = new JObject
            {
                { "estimatedResults", videos.Count.ToString() },
                { "contents", new JObject { { "twoColumnSearchResultsRenderer", new JObject { { "primaryContents", new JObject
                    { { "sectionListRenderer", new JObject { { "contents", new JArray(
                        new JObject { { "itemSectionRenderer", new JObject { { "contents", new JArray(videos.Select(VideoRenderer)) } } } },
                        new JObject { { "continuationItemRenderer", new JObject { { "trigger", "CONTINUATION_TRIGGER_ON_ITEM_SHOWN" } } } }) } } } } } } } } }
            };
            WebServer.WriteText(context, "<!DOCTYPE html><html><head><title>" + WebUtility.HtmlEncode(query) + " - YouTube</title></head><body>" +
                "<div id=\"content\"></div><script nonce=\"a1\">var ytInitialData = " + data.ToString(Newtonsoft.Json.Formatting.None) +
                ";</script></body></html>");
            return true;
        }

        /// <summary>
        /// The result entry of a video.
        /// </summary>
        public static JObject VideoRenderer(CatalogVideo video)
        {
            var length = TimeSpan.FromSeconds(video.Duration);
            return new JObject { { "videoRenderer", new JObject
            {
                { "videoId", video.Id },
                { "thumbnail", new JObject { { "thumbnails", new JArray(new JObject { { "url", "https://i.ytimg.com/vi/" + video.Id + "/hqdefault.jpg" }, { "width", 480 }, { "height", 360 } }) } } },
                { "title", new JObject { { "runs", new JArray(new JObject { { "text", video.Title } }) } } },
                { "ownerText", new JObject { { "runs", new JArray(new JObject { { "text", video.Author } }) } } },
                { "lengthText", new JObject { { "simpleText", string.Format("{0}:{1:00}", (int)length.TotalMinutes, length.Seconds) } } },
                { "viewCountText", new JObject { { "simpleText", video.Views.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " views" } } },
                { "navigationEndpoint", new JObject
                    {
                        { "commandMetadata", new JObject { { "webCommandMetadata", new JObject { { "url", "/watch?v=" + video.Id } } } } },
                        { "watchEndpoint", new JObject { { "videoId", video.Id } } }
                    }
                }
            } } };
        }

        #endregion
    }
}
