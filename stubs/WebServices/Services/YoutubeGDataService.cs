// Part of the stand-in for the remote HTTP services: the YouTube GData video feed (Atom). A search
// finds the catalog videos whose title, author or keywords hold every word of q, paged by
// start-index (1-based) and max-results; each entry carries its id link, title, author and
// yt:duration.
using System.Linq;
using System.Net;
using System.Text;

namespace WebServices
{
    /// <summary>
    /// The feed /feeds/api/videos?q=Q of the stand-in.
    /// </summary>
    public class YoutubeGDataService : IService
    {
        #region Properties

        public string[] Hosts
        {
            get { return new[] { "gdata.youtube.com" }; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Answers the feed of the videos the query finds.
        /// </summary>
        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path != "/feeds/api/videos")
            {
                return false;
            }
            var query = WebServer.Query(context);
            int start, max;
            if (!int.TryParse(query["start-index"], out start))
            {
                start = 1;
            }
            if (!int.TryParse(query["max-results"], out max))
            {
                max = 25;
            }
            var found = server.Catalog.Videos
                .Where(v => Catalog.Matches(v.Title + " " + v.Author + " " + string.Join(" ", v.Keywords), query["q"])).ToList();
            var feed = new StringBuilder("<?xml version='1.0' encoding='UTF-8'?>" +
                "<feed xmlns='http://www.w3.org/2005/Atom' xmlns:media='http://search.yahoo.com/mrss/' " +
                "xmlns:openSearch='http://a9.com/-/spec/opensearchrss/1.0/' xmlns:yt='http://gdata.youtube.com/schemas/2007'>" +
                "<id>http://gdata.youtube.com/feeds/api/videos</id><title type='text'>YouTube Videos matching query: ")
                .Append(WebUtility.HtmlEncode(query["q"])).Append("</title>")
                .AppendFormat("<openSearch:totalResults>{0}</openSearch:totalResults><openSearch:startIndex>{1}</openSearch:startIndex>" +
                              "<openSearch:itemsPerPage>{2}</openSearch:itemsPerPage>", found.Count, start, max);
            foreach (var video in found.Skip(start - 1).Take(max))
            {
                feed.AppendFormat("<entry><id>http://gdata.youtube.com/feeds/api/videos/{0}</id><title type='text'>{1}</title>" +
                                  "<author><name>{2}</name></author><media:group><media:title type='plain'>{1}</media:title>" +
                                  "<yt:duration seconds='{3}'/></media:group><yt:statistics viewCount='{4}'/></entry>",
                    video.Id, WebUtility.HtmlEncode(video.Title), WebUtility.HtmlEncode(video.Author), video.Duration, video.Views);
            }
            feed.Append("</feed>");
            WebServer.WriteText(context, feed.ToString(), "application/atom+xml; charset=UTF-8");
            return true;
        }

        #endregion
    }
}
