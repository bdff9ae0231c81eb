/*
 * Resolves a YouTube video id to a direct audio stream URL. The watch page is fetched, and
 * GetFmtMap pulls the quoted adaptive_fmts value out of it. GetAudioEntries splits that text with
 * separate regexes into URL, signature, type and bitrate lists paired by index, keeps the audio
 * types and appends a deciphered signature. The entry with the highest bitrate wins. A network
 * error or missing data gives null.
 */
using Toolbox.DecipherExtractor;
using SolraVio.Miscellaneous.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Common.Tools;
using WebContext = SolraVio.Miscellaneous.Tools.WebHelper.WebContext;

namespace SolraVio.Downloader.AudioExtractor
{
    public class AudioUrlGrabber : IYoutubeParser
    {
        public AudioUrlGrabber(WebContext webContext = null)
        {
            _webContext = webContext;
        }

        public event Action<Uri, YoutubeIssueTypes> ParsingIssueOccured;

        public string GetContentDirectLink(string youtubeVideoId)
        {
            // Accepts both a bare id and a "/watch?v=" path.
            string cleanId = youtubeVideoId.Replace("/watch?v=", string.Empty);
            IEnumerable<YouTubeAudioInfo> audioUrls = GetAudioUrls(cleanId);

            if (audioUrls != null && audioUrls.Any())
            {
                // Quality holds the parsed bitrate, so the first entry is the highest-bitrate
                // audio stream.
                var results = audioUrls.OrderByDescending(x => x.Quality).ToList();

                var result = results.FirstOrDefault();

                return result.Url;
            }

            return null;
        }

        public string GetContentDirectLink(string youtubeVideoId, out DirectLinkContentType contentType)
        {
            // Always reports AudioOnly, even when the returned link is null.
            contentType = DirectLinkContentType.AudioOnly;
            return GetContentDirectLink(youtubeVideoId);
        }

        private IEnumerable<YouTubeAudioInfo> GetAudioUrls(string youtubeVideoId)
        {
            string buffer = string.Empty;

            try
            {
                string url = "http://www.youtube.com/watch?v=" + youtubeVideoId + "&hl=en&gl=US&ptk=vevo&el=detailpage";
                buffer = this.GetRssContent(url);
            }
            catch (System.Net.WebException)
            {
                // Only a WebException becomes null; other download errors propagate.
                return null;
            }

            if (string.IsNullOrEmpty(buffer))
            {
                return null;
            }

            var fmtMap = GetFmtMap(buffer);

            if (!string.IsNullOrEmpty(fmtMap))
            {
                return GetAudioEntries(fmtMap);
            }

            return null;
        }

        private List<YouTubeAudioInfo> GetAudioEntries(string fmtMap)
        {
            // The value was already unescaped once in GetFmtMap; this second pass decodes any
            // percent-escapes that remain.
            fmtMap = Uri.UnescapeDataString(fmtMap);
            List<YouTubeAudioInfo> youTubeAudioInfo = new List<YouTubeAudioInfo>();
            MatchCollection urls = Regex.Matches(fmtMap, "url=(?<url>.*?)(\\\\u0026|$)");
            MatchCollection signatures = Regex.Matches(fmtMap, "\\\\u0026s=(?<signature>.*?)(\\\\u0026|$)");
            MatchCollection types = Regex.Matches(fmtMap, "type=(?<type>.*?)(codecs|$)");
            MatchCollection bitrates = Regex.Matches(fmtMap, "bitrate=(?<bitrate>.*?)(\\\\u0026|$)");

            if (urls.Count != signatures.Count)
            {
                signatures = Regex.Matches(fmtMap, "signature=(?<signature>.*?)(&|$)");
            }

            for (int i = 0; i < urls.Count; i++)
            {
                try
                {
                    // The ith match of each list is taken to belong to the same format. A shorter
                    // list makes the index throw, and the empty catch skips that entry, as it does
                    // one with an unparsable bitrate.
                    string url = urls[i].Groups["url"].Value;
                    string signature = signatures[i].Groups["signature"].Value;
                    string bitrate = bitrates[i].Groups["bitrate"].Value;
                    string type = types[i].Groups["type"].Value;


                    if (!type.Contains("audio"))
                    {
                        continue;
                    }
                    var decipher = Singleton<SignatureDeciphers.UltimateDecipher>.Instance;

                    var info = new YouTubeAudioInfo
                    {
                        Url = url + "&signature=" + decipher.Decipher(signature),
                        Quality = int.Parse(bitrate),
                        Type = type,
                    };
                    youTubeAudioInfo.Add(info);
                }
                catch (Exception)
                {
                }
                
            }

            return youTubeAudioInfo;
        }

        private string GetFmtMap(string rssDoc)
        {
            // Groups[1] of a failed match is empty, so a page without adaptive_fmts gives an empty
            // string.
            return Uri.UnescapeDataString(_fmtMap.Match(rssDoc).Groups[1].ToString());
        }

        private string GetRssContent(string rssUrl)
        {
            return WebHelper.GetAllWebContentAsText(rssUrl, _webContext);
        }

        private class YouTubeAudioInfo
        {
            public string Url;
            public int Quality;
            public string Type;
            public string Itag;
            public string Sig;
        }

        private WebContext _webContext;

        /// <summary>
        /// Captures the quoted value after "adaptive_fmts": and one whitespace character, up to the
        /// next quote.
        /// </summary>
        private Regex _fmtMap = new Regex("\"adaptive_fmts\":\\s\"(.*?)\"");
    }
}
