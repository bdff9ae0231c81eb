/*
 * Supplies a Last.fm API key picked at random from a downloaded list and caches it for five
 * minutes, so the list is fetched again only after the cache expires. Any failure while
 * downloading or parsing falls back to a built-in list.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace SolraVio.Downloader.Logic.Search
{
    public static class LastFmApiKeyStorage
    {
        static DateTime _keyExpirationDateTime;
        static string _cachedKey;

        public static string GetKey()
        {
            // Uses local time, so the first call and every call after expiry reload the list and
            // pick a new key.
            if (_cachedKey == null || DateTime.Now >= _keyExpirationDateTime)
            {
                var keys = LoadKeysFromAws();
                _cachedKey = keys[new Random().Next(keys.Length)];
                _keyExpirationDateTime = DateTime.Now.AddMinutes(5);
            }

            return _cachedKey;
        }

        public static string[] LoadKeysFromAws()
        {
            try
            {
                var wc = new WebClient();
                var downloadString = JObject.Parse(wc.DownloadString(@"https://static.dravoto.com/frm/configs/lastfm_keys.json"));
                // Expects a top-level "keys" array of strings.
                var keys = downloadString["keys"].Values<string>().ToArray();
                return keys;
            }
            catch (Exception)
            {
                return new[]
                {
                    "LASTFM_API_KEY_1",
                    "LASTFM_API_KEY_2",
                    "LASTFM_API_KEY_3",
                    "LASTFM_API_KEY_4",
                    "LASTFM_API_KEY_5"
                };
            }
        }
    }
}
