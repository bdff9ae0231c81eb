/*
 * Searches a music site for a track and reports a chosen download link through the Completed
 * event. Start resets the result list and runs StartInternal on a pool thread. That work fetches
 * the search page once to collect cookies, fetches it again with those cookies, and parses the
 * listed entries with a regular expression. It keeps entries whose normalized artist and title
 * equal the track's, picks one by duration, follows 302 redirects of its URL and wraps it in a
 * ContentInfo. Any failure is caught in StartInternal and reported through ErrorOccured instead of
 * Completed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.ContentSearch
{
    public class VplayerContentSearcher : IContentSearcher
    {
        private const string MobileSearchUrlTemplate = @"http://vpleer.ru/music/{0}/";
        private const string MobileSearchRootTemplate = @"http://vpleer.ru/music/{0}/";
        private const int WebTimeout = 5000;

        /// <summary>
        /// Chosen when the type is first used, so every instance and every request in the process
        /// sends the same user agent.
        /// </summary>
        static string _userAgent = UserAgents.GetRandomUserAgents();

        private bool _isSearching;
        /// <summary>
        /// Start replaces this list for each search. FillContentInfo appends to whichever list is
        /// current, and NotifyOnCompleted hands out that same list.
        /// </summary>
        private List<IContentInfo> contentInfos = new List<IContentInfo>();

        /// <summary>
        /// One parsed search entry. TimeDelta is the absolute difference, in seconds, between this
        /// entry's duration and the requested track's.
        /// </summary>
        private class VpleerTrack
        {
            public string Artist;
            public string TrackName;
            public TimeSpan Duration;
            public double TimeDelta;
            public string Url;
        }

        private object _thisLock = new object();

        #region Implementation of IDownloader

        public void Start(ITrack track)
        {
            lock (_thisLock)
            {
                contentInfos = new List<IContentInfo>();
                // The track is passed as task state and cast back in StartInternal. Start returns
                // before the search finishes, and results arrive only through the events.
                Task.Factory.StartNew(StartInternal, track);
            }
        }

        public void Stop()
        {
        }

        public bool IsSearching
        {
            get { return _isSearching; }
        }

        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;

        public event EventHandler Cancelled;

        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

        private void NotifyOnCompleted(ITrack track)
        {
            EventsHelper.Raise(Completed, this, track, contentInfos);
        }

        private void NotifyOnError(Exception exception, ITrack track)
        {
            EventsHelper.Raise(ErrorOccured, this, exception, track);
        }

        /// <summary>
        /// Requests the search page with an empty CookieContainer so that cookies the server sets
        /// are collected into response.Cookies. The body is read but only the cookies are returned.
        /// A status other than OK throws, and the error surfaces through ErrorOccured as the
        /// generic exception ObtainTrackUrl throws.
        /// </summary>
        private CookieCollection PrepareCookies(string keyword)
        {
            var url = string.Format(MobileSearchUrlTemplate, keyword);

            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Timeout = WebTimeout;
            webRequest.ReadWriteTimeout = WebTimeout;
            webRequest.UserAgent = _userAgent;
            webRequest.CookieContainer = new CookieContainer();
            using (var response = (HttpWebResponse)webRequest.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        var result = reader.ReadToEnd();

                        return response.Cookies;
                    }
                }

                throw new Exception("VplayerContentSearcher: PrepareCookies failed, because esponse.StatusCode=" + response.StatusCode);
            }
        }

        private void StartInternal(object state)
        {
            // If state is null or not an ITrack, the first member access in the try block throws,
            // so the search ends as an ErrorOccured notification.
            var track = state as ITrack;
            try
            {
                lock (_thisLock)
                {
                    _isSearching = true;                    
                }

                var page = ObtainTrackUrl(track);
                // Null means no entry matched; Completed is still raised, with an empty list.
                if (page != null)
                {
                    FillContentInfo(page, track);
                }

                lock (_thisLock)
                {
                    _isSearching = false;
                }

                NotifyOnCompleted(track);
            }
            catch (Exception ex)
            {
                _isSearching = false;
                NotifyOnError(ex, track);
            }
        }

        #endregion

        /// <summary>
        /// Returns the whole response body as text, attaching cookies from the earlier request only
        /// when a collection is given. An error status makes GetResponse throw a WebException,
        /// which propagates to the caller.
        /// </summary>
        private static string GetPage(string url, CookieCollection cookieCollection)
        {
            string responseTxt = null;
            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            {
                webRequest.UserAgent = _userAgent;
                webRequest.Timeout = WebTimeout;
                webRequest.ReadWriteTimeout = WebTimeout;
                if (cookieCollection != null)
                {
                    webRequest.CookieContainer = new CookieContainer();
                    webRequest.CookieContainer.Add(cookieCollection);
                }

                using (var response = (HttpWebResponse)webRequest.GetResponse())
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        responseTxt = reader.ReadToEnd();
                    }
                }
            }

            return responseTxt;
        }

        private VpleerTrack ObtainTrackId(string searchPageContent, ITrack track)
        {
            try
            {
                // Singleline lets the dots cross line breaks. Group 2 captures the arguments of
                // the play(...) call, group 3 the bold text in the ausong span, group 4 the auname
                // span and group 5 the time div.
                var matches =
                    Regex.Matches(searchPageContent, "(<li id=\"audio.*?\" class=\"music\">[\\w\\W]*?onclick=\"return play\\((.*?)\\).*?<span class=\"ausong\"><b>(.*?)</b>.*?class=\"auname\">(.*?)</span>.*?<div class=\"time\">(.*?)</div>.*?<div class=\"lyrics\">)", RegexOptions.Singleline);
                
                var tmp3 = ParseTracks(track, matches);

                // If the average delta is above 90 s, the first entry within a third of that
                // average is taken. For deltas 60, 120 and 150, the average is 110, the window is
                // ±36.7, and 120 is chosen. For deltas 0 and 300, the window is ±50, no entry
                // fits, and null is returned. Otherwise the smallest delta wins, with the earliest
                // entry taking ties.
                if (tmp3.Count != 0)
                {
                    var avgDelta = tmp3.Average(x => x.TimeDelta);
                    if (avgDelta > 90)
                    {
                        var res0 = tmp3.FirstOrDefault(x => Math.Abs(x.TimeDelta - avgDelta) < avgDelta/3);
                        if (res0 != null)
                        {
                            return res0;
                        }
                    }
                    else
                    {
                        var minDelta = tmp3.Min(x => x.TimeDelta); 
                        var minDeltaTrack = tmp3.FirstOrDefault(x => x.TimeDelta == minDelta);
                        if (minDeltaTrack != null) 
                        {
                            return minDeltaTrack;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here, such as a duration in an unexpected format or a malformed play
                // argument list, is rethrown as this generic exception.
                throw new Exception("Obtaining trackId failed");
            }

            return null;
        }

        private List<VpleerTrack> ParseTracks(ITrack track, MatchCollection matches)
        {
            List<VpleerTrack> tmp3 = new List<VpleerTrack>();
            foreach (Match match in matches)
            { 
                var artist = match.Groups[3].ToString();
                var trackName = match.Groups[4].ToString();
                var durationStr = match.Groups[5].ToString();

                // track duration processing
                var tmp2 = TimeSpan.ParseExact(durationStr, @"m\:ss", CultureInfo.InvariantCulture);
                // For a requested 3:00 track and an entry listed as 3:07 (187 s), deltaT is 7.
                // Text not in m:ss form throws in ParseExact just above.
                var deltaT = Math.Abs((tmp2 - track.Duration).TotalSeconds);

                var trackArtistName = track.ArtistName;
                var trackTrackName = track.TrackName;

                NormalizeStrings(ref trackArtistName, ref trackTrackName, ref artist, ref trackName);

                // Comparison ignores case and runs after normalization, so "AC/DC" on the page
                // matches a track artist "acdc".
                if (string.Compare(artist, trackArtistName, true) == 0
                    && string.Compare(trackName, trackTrackName, true) == 0)
                {
                    var args = match.Groups[2].ToString();
                    var parsedArgs = args.Split(',');

                    var str = parsedArgs.ToArray()[1];
                    // Takes the second comma-separated argument and drops its first two characters
                    // and last one. An argument ` '/x'` of length 5 becomes Substring(2, 2), which
                    // is "/x". Fewer than two arguments makes the index throw.
                    var encodedUrl = str.Substring(2, parsedArgs.ToArray()[1].Length - 3);
                    // This turns the HTML entity "&amp;" back into "&".
                    encodedUrl = encodedUrl.Replace("amp;", "");
                    // A relative path is turned into an absolute URL on the search site.
                    if (!encodedUrl.Contains("http"))
                        encodedUrl = string.Format("http://vpleer.ru{0}", encodedUrl);

                    var vpleerTrack = new VpleerTrack { Artist = artist, TrackName = trackName, Duration = tmp2, TimeDelta = deltaT, Url = encodedUrl };
                    tmp3.Add(vpleerTrack);
                }
            }

            return tmp3;
        }

        private static void NormalizeStrings(ref string trackArtistName, ref string trackTrackName, ref string artist, ref string trackName)
        {
            // Removes apostrophes, slashes, backslashes, hyphens, exclamation and question marks,
            // and spaces from all four strings, so "Guns N' Roses" becomes "GunsNRoses". A null
            // name throws.
            var toDelete = new List<string> { "'", "/", @"\", "-", "!", "?"," " };

            foreach (var item in toDelete)
            {
                trackArtistName = trackArtistName.Replace(item, string.Empty);
                trackTrackName = trackTrackName.Replace(item, string.Empty);
                artist = artist.Replace(item, string.Empty);
                trackName = trackName.Replace(item, string.Empty);
            }
        }            

        private void FillContentInfo(VpleerTrack vpleerTrack, ITrack track)
        {
            // A rank of at most 0.3 that shrinks with the relative duration gap. A 180 s track
            // matched by a 187 s entry gets 0.3 × (1 − 7/180), about 0.288. A gap as large as the
            // track's own length gives 0 or less. A zero track duration gives a non-finite rank
            // rather than an exception.
            var rank = 0.3 * (1 - Math.Abs(vpleerTrack.Duration.TotalSeconds - track.Duration.TotalSeconds) / track.Duration.TotalSeconds);

            var contentInfo = new ContentInfo
                                  {
                                      Url = CheckForRedirection(vpleerTrack.Url),
                                      Bitrate = MinimalBitrate, // minimal possible
                                      Duration = vpleerTrack.Duration,
                                      ProviderId = @"vk.com",
                                      Rank = rank,
                                      Size = 3 * 1024 * 1024,
                                      Track = track
                                  };

            contentInfos.Add(contentInfo);
        }

        /// <summary>
        /// 1024 × 192 = 196608.
        /// </summary>
        const int MinimalBitrate = 1024 * 192;

        private VpleerTrack ObtainTrackUrl(ITrack track)
        {
            try
            {  
                string keyWord = BuildKeywordByTrack(track);
                // The cookie request and the page request use the same escaped keyword, so the
                // second fetch presents the cookies the site set for that exact search URL.
                var cookieCollection = PrepareCookies(keyWord);

                var url = string.Format(MobileSearchUrlTemplate, keyWord);

                var searchResultsPage = GetPage(url, cookieCollection);

                return ObtainTrackId(searchResultsPage, track);
            }
            catch (Exception ex)
            {
                throw new Exception("Obtaining trackId failed");
            }
        }

        private string BuildKeywordByTrack(ITrack track)
        {
            // The phrase is escaped before it is put into the URL path.
            return Uri.EscapeDataString(track.ArtistName + " " + track.TrackName);
        }

        /// <summary>
        /// Requests the URL without following redirects automatically. On 302 Found it recurses on
        /// the Location header, so a chain of redirects resolves to its final address. Any other
        /// successful status returns the current URL unchanged, while an error status makes
        /// GetResponse throw.
        /// </summary>
        private string CheckForRedirection(string url)
        {
            var wReq = (HttpWebRequest)WebRequest.Create(url);
            wReq.Method = @"GET";
            wReq.AllowAutoRedirect = false;

            using (var response = (HttpWebResponse)wReq.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.Found)
                {
                    return CheckForRedirection(response.Headers[HttpResponseHeader.Location]);
                }
            }

            return url;
        }
    }
}
