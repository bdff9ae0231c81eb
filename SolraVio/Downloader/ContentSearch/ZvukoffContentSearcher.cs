/*
 * Searches a mobile music site for one track per request and hands back a single download link
 * through events. Start sets a busy flag under a lock and queues StartInternal on the thread pool.
 * StartInternal builds an escaped keyword and fetches the site's search page to collect cookies.
 * With those cookies it fetches the track search results, takes the first track id and asks the
 * download endpoint for the file address. It wraps that address in one ContentInfo, clears the
 * flag and raises Completed, or raises ErrorOccured if any step throws.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Miscellaneous.Tools;

#endregion

namespace SolraVio.Downloader.ContentSearch
{
    public class ZvukoffContentSearcher : IContentSearcher
    {
        /// <summary>
        /// {0} takes the escaped keyword; only the first result on this page is ever used.
        /// </summary>
        private const string MobileSearchUrlTemplate =
            "http://m.zaycev.net/mobile/tracks/search/?query_search={0}&place=&order=&tag=&utf8=true&page=1&items=9";

        /// <summary>
        /// Requested only so the response's cookies can be reused by the later requests.
        /// </summary>
        private const string MobileSearchRootTemplate =
            "http://m.zaycev.net/search.html?query_search={0}&utf8=true";

        private bool _isSearching;
        /// <summary>
        /// Replaced with a new list on each Start, so a list already passed to a Completed handler
        /// is not appended to by a later search.
        /// </summary>
        private List<IContentInfo> contentInfos = new List<IContentInfo>();
        /// <summary>
        /// Static, so one user agent string is chosen once and shared by every instance and every
        /// request.
        /// </summary>
        private static string _userAgent = UserAgents.GetRandomUserAgentsMobile();
        /// <summary>
        /// Guards _isSearching and the swap of contentInfos between Start and the worker task.
        /// </summary>
        private object _thisLock = new object();

        public void Start(ITrack track)
        {
            lock (_thisLock)
            {
                // A second Start while busy throws instead of queueing behind the running search.
                if (_isSearching)
                {
                    throw new InvalidOperationException("Cannot start new search because previous one hasn't completed yet");
                }

                // The busy flag is set here, before the thread-pool task runs, so this check also
                // sees a search that has not begun running yet.
                _isSearching = true;
                contentInfos = new List<IContentInfo>();
                // The track travels as the task's state object and is cast back in StartInternal.
                Task.Factory.StartNew(StartInternal, track);
            }
        }

        public void Stop()
        {

        }

        #region Events Implementation
        #region // Event "Completed"
        public bool IsSearching
        {
            // Read without taking the lock.
            get { return _isSearching; }
        }

        public event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed; private void NotifyOnCompleted(ITrack track)
        {
            EventsHelper.Raise(Completed, this, track, contentInfos);
        }
        #endregion

        #region // Event "Cancelled"
        public event EventHandler Cancelled;
        #endregion

        #region // Event "Error occured"
        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured; private void NotifyOnError(Exception exception, ITrack track)
        {
            EventsHelper.Raise(ErrorOccured, this, exception, track);
        }
        #endregion
        #endregion

        /// <summary>
        /// A fresh CookieContainer must be set, or HttpWebResponse.Cookies is left empty; the page
        /// body itself is read and discarded.
        /// </summary>
        private CookieCollection PrepareCookies(string keyword)
        {
            CookieCollection result;
            string url = string.Format(MobileSearchRootTemplate, keyword);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = _userAgent;
            request.CookieContainer = new CookieContainer();
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse())
            {
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    streamReader.ReadToEnd();
                    result = httpWebResponse.Cookies;
                }
            }
            return result;
        }

        private void StartInternal(object state)
        {
            // A null or non-ITrack state gives null here, and the null reference exception from
            // building the keyword is caught below and reported through ErrorOccured.
            ITrack track = state as ITrack;

            try
            {
                string trackUrl = ObtainTrackUrl(track);
                FillContentInfo(trackUrl, track);

                // The flag is cleared before the event is raised, so a Completed handler can call
                // Start again without getting InvalidOperationException.
                lock (_thisLock)
                {
                    _isSearching = false;
                }
                NotifyOnCompleted(track);
            }
            catch (Exception ex)
            {
                // The error path clears the flag too; otherwise one failure would block all later
                // searches.
                lock (_thisLock)
                {
                    _isSearching = false;
                }
                NotifyOnError(ex, track);
            }
        }

        private static string GetPage(string url, CookieCollection cookieCollection)
        {
            string result = null;
            HttpWebRequest httpWebRequestByUrl = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequestByUrl.UserAgent = _userAgent;

            // With a null collection the request is sent without any cookie container.
            if (cookieCollection != null)
            {
                httpWebRequestByUrl.CookieContainer = new CookieContainer();
                httpWebRequestByUrl.CookieContainer.Add(cookieCollection);
            }

            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequestByUrl.GetResponse())
            {
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    result = streamReader.ReadToEnd();
                }
            }
            return result;
        }

        private string ObtainTrackId(string searchPageContent)
        {
            // Takes the first list item only; for example, <li data-trackid="123" yields "123".
            Match match = Regex.Match(searchPageContent, "<li data-trackid=\"(.+?)\"", RegexOptions.Singleline);
            if (match.Success)
            {
                return match.Groups[1].ToString();
            }
            else
            {
                // This plain Exception reaches the catch in StartInternal and becomes an
                // ErrorOccured event.
                throw new Exception("Obtaining trackId failed");
            }
        }

        private string ObtainTrackUrl(string trackId, CookieCollection cookieCollection)
        {
            // The id is appended as it was captured, without escaping.
            string downloadPageRequestUrl = "http://m.zaycev.net/download/url?id=" + trackId;
            string downloadPageContent = GetPage(downloadPageRequestUrl, cookieCollection);
            Match match = Regex.Match(downloadPageContent, "\"url\":\"http://(.+?)\"", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return match.Groups[1].ToString();
            }
            else
            {
                throw new Exception("Obtaining track url failed");
            }
        }

        private void FillContentInfo(string url, ITrack track)
        {
            // Only Url and Track come from the search; the other fields are fixed values set the
            // same for every result.
            ContentInfo contentInfo = new ContentInfo()
                                          {
                                              Url = "http://" + url, 
                                              Bitrate = 196608,
                                              Duration = TimeSpan.FromSeconds(100), 
                                              ProviderId = "vk.com", 
                                              Rank = 1, 
                                              Size = 3145728, 
                                              Track = track
                                          };

            contentInfos.Add(contentInfo);
        }

        /// <summary>
        /// Sends three requests in order. The cookies from the first are reused for both the search
        /// results and the download lookup.
        /// </summary>
        private string ObtainTrackUrl(ITrack track)
        {
            string keyword = BuildKeywordByTrack(track);
            CookieCollection cookieCollection = PrepareCookies(keyword);
            
            string keywordPageRequestUrl = string.Format(MobileSearchUrlTemplate, keyword);
            string keywordPageContent = GetPage(keywordPageRequestUrl, cookieCollection);

            string trackId = ObtainTrackId(keywordPageContent);
            return ObtainTrackUrl(trackId, cookieCollection);
        }

        private string BuildKeywordByTrack(ITrack track)
        {
            // Builds a query such as "Artist Title"; it is escaped before string.Format puts it
            // into the search URLs.
            return Uri.EscapeDataString(track.ArtistName + " " + track.TrackName);
        }
    }
}
