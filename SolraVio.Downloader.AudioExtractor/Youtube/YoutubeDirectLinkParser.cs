using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Common.Tools;
using SolraVio.Miscellaneous.Tools;
using Toolbox.DecipherExtractor;
using WebContext = SolraVio.Miscellaneous.Tools.WebHelper.WebContext;

namespace SolraVio.Downloader.AudioExtractor.Youtube
{
    /// <summary>
    /// Reads the watch page's muxed stream map (url_encoded_fmt_stream_map) and returns the link of
    /// its first MP4 entry, which holds video and audio.
    /// </summary>
    public class YoutubeDirectLinkParser : IYoutubeParser
    {
        #region Fields

        private static readonly Regex _fmtStreamMap = new Regex("\"url_encoded_fmt_stream_map\":\\s\"(.*?)\"");

        private readonly WebContext _webContext;

        #endregion

        #region Constructors

        /// <summary>
        /// A parser with the default request settings.
        /// </summary>
        public YoutubeDirectLinkParser()
            : this(null)
        {
        }

        /// <summary>
        /// A parser that reads the page with the given request settings (null for defaults).
        /// </summary>
        public YoutubeDirectLinkParser(WebContext webContext)
        {
            _webContext = webContext;
        }

        #endregion

        #region IYoutubeParser Members

        public event Action<Uri, YoutubeIssueTypes> ParsingIssueOccured;

        /// <summary>
        /// The MP4 link of the video (a bare id or a path or link holding v=ID); null when the
        /// page can't be read or parsed.
        /// </summary>
        public string GetContentDirectLink(string videoId)
        {
            DirectLinkContentType type;
            return GetContentDirectLink(videoId, out type);
        }

        /// <summary>
        /// The MP4 link, with type VideoAndAudio; Unknown when there is none.
        /// </summary>
        public string GetContentDirectLink(string videoId, out DirectLinkContentType type)
        {
            type = DirectLinkContentType.Unknown;
            Match idMatch = Regex.Match(videoId, "[?&]v=([^&#]+)");
            string pageUrl = "http://www.youtube.com/watch?v=" + (idMatch.Success ? idMatch.Groups[1].Value : videoId);

            string page;
            try
            {
                page = WebHelper.GetAllWebContentAsText(pageUrl, _webContext);
            }
            catch (WebException)
            {
                return null;
            }

            Match map = _fmtStreamMap.Match(page ?? string.Empty);
            if (!map.Success)
            {
                ParsingIssueOccured.Raise(new Uri(pageUrl), YoutubeIssueTypes.StreamMapNotFound);
                return null;
            }

            // Entries are separated by commas, their fields by the JSON-escaped "&" (\u0026), and
            // each value is URL-encoded.
            foreach (string entry in map.Groups[1].Value.Split(','))
            {
                var fields = entry.Split(new[] { "\\u0026" }, StringSplitOptions.None)
                    .Select(x => x.Split(new[] { '=' }, 2))
                    .Where(x => x.Length == 2)
                    .GroupBy(x => x[0])
                    .ToDictionary(x => x.Key, x => Uri.UnescapeDataString(x.First()[1]));

                string entryType, url, signature;
                if (!fields.TryGetValue("type", out entryType) || !entryType.StartsWith("video/mp4")
                    || !fields.TryGetValue("url", out url))
                {
                    continue;
                }
                if (fields.TryGetValue("s", out signature))
                {
                    url += "&signature=" + Singleton<SignatureDeciphers.UltimateDecipher>.Instance.Decipher(signature);
                }

                type = DirectLinkContentType.VideoAndAudio;
                return url;
            }

            ParsingIssueOccured.Raise(new Uri(pageUrl), YoutubeIssueTypes.Mp4StreamNotFound);
            return null;
        }

        #endregion
    }
}
