/*
 * Picks a browser user-agent string at random from one of two fixed lists, desktop with ten
 * entries or mobile with seven, for use as the UserAgent header of outgoing requests.
 */
using System;

namespace SolraVio.Downloader.ContentSearch
{
    public class UserAgents
    {
        static readonly string[] UserAgent = new string[10]
	{
		"Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)",
		"Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.11 (KHTML, like Gecko) Chrome/23.0.1271.97 Safari/537.11",
		"Mozilla/5.0 (Windows NT 6.1; WOW64; rv:15.0) Gecko/20100101 Firefox/15.0.1",
		"Opera/9.80 (Windows NT 6.1; WOW64) Presto/2.12.388 Version/12.12",
		"Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/534.57.2 (KHTML, like Gecko) Version/5.1.7 Safari/534.57.2",
		"Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 5.1; Trident/5.0)", 
		"Mozilla/5.0 (Windows NT 5.1) AppleWebKit/537.11 (KHTML, like Gecko) Chrome/23.0.1271.97 Safari/537.11",
		"Mozilla/4.0 (Windows NT 5.2; WOW64; rv:15.0) Gecko/20100101 Firefox/15.0.1",
		"Opera/9.55 (Windows NT 5.1) Presto/2.12.388 Version/12.11",
		"Mozilla/5.0 (Windows NT 5.1; WOW64) AppleWebKit/534.57.2 (KHTML, like Gecko) Version/3.1.7 Safari/534.57.2"

	};

        static readonly string[] UserAgentMobile = new string[7]
		{
			"Mozilla/5.0 (Linux; U; Android 2.1-update1; ru-ru; Desire_A8181 Build/ERE27) Mobile Safari/530.1",
			"Mozilla/5.0 (iPod; U; CPU iPhone OS 3_1_3 like Mac OS X; ru-ru) Mobile/7E18 Safari/528.1",
			"Mozilla/5.0 (iPhone; U; CPU like Mac OS X; ru-ru) Mobile/4A102 Safari/419.3",
			"Mozilla/5.0 (Linux; U; Android 1.5; es-es; HTC Magic Build/C) Mobile Safari/525.2",
			"HTC_Touch_Viva_T2223 Opera/9.5 (Windows NT 5.1; U; ru)",
			"Mozilla/4.0 (compatible; MSIE 6.0; Symbian OS; Nokia N70/2.0 7185) Opera 8.51",
			"Opera/9.8 (Windows Mobile; WCE; Opera Mobi/WMD-50430; U; ru)"
		};

        /// <summary>
        /// Replaced by a new generator on every call, so no call ever reads a generator made by an
        /// earlier call.
        /// </summary>
        private static Random _random;

        public static string GetRandomUserAgents()
        {
            _random = new Random();
            // Next(0, Length) returns an index from 0 to Length − 1, so every entry can be chosen;
            // with ten desktop entries, r falls in 0..9.
            var r = _random.Next(0, Convert.ToInt32(UserAgent.Length));
            return UserAgent[r];
        }

        public static string GetRandomUserAgentsMobile()
        {
            _random = new Random();
            // Same selection over the seven mobile entries, giving an index from 0 to 6.
            var r = _random.Next(0, Convert.ToInt32(UserAgentMobile.Length));
            return UserAgentMobile[r];
        }
    }
}
