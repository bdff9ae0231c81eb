/*
 * Fetches album listings from a JSON search endpoint and turns release data into Track objects.
 * TryGetJsonAlbums downloads a URL with up to three attempts and takes out the "albums" array.
 * CheckIfObjectIsAlbum classifies a release by its format descriptions. ProcessTracks converts one
 * release's tracklist into tracks that carry the artist, album title and year. The helpers share
 * no state beyond the constants.
 */
using System;
using System.IO;
using System.Net;
using SolraVio.Downloader.InfoSearch.Models;
using SharpJSON;
using System.Collections.Generic;
using System.Globalization;

namespace SolraVio.Downloader.Logic.Search
{
    public class DiscogsInfoProvider
    {
        #region Constants

        /// <summary>
        /// Applied to both the connect timeout and the read/write timeout of each attempt, in
        /// milliseconds.
        /// </summary>
        private const int DefaultRequestTimeout = 10000;
        private const int DefaultTriesCount = 3;

        private const string BaseUrl = "http://203.0.113.10/search.php?";

        #endregion

        #region Public Methods

        public IEnumerable<Track> GetDiscogsArtistDiscography(ref int? nextPage, string artistName)
        {
            return null;
        }

        public IEnumerable<Track> GetTracksInAlbum(AdvancedLastFmInfoSearcher.AlbumEntry state)
        {
            return null;
        }

        #endregion

        #region Non-public Methods

        private JSONArray TryGetJsonAlbums(string url)
        {
            // The loop repeats at once, with no pause, until an array is obtained or three
            // attempts have been made. A null array, whether from an exception or the parse, leads
            // to another attempt.
            int triesCount = 0;
            JSONArray resultsArray;
            do
            {
                triesCount++;

                try
                {
                    var request = WebRequest.Create(url) as HttpWebRequest;
                    request.Timeout = DefaultRequestTimeout;
                    request.ReadWriteTimeout = DefaultRequestTimeout;

                    using (var response = request.GetResponse())
                    {
                        string responseFromServer = string.Empty;

                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            responseFromServer = reader.ReadToEnd();
                        }

                        JSONObject resultObject = new JSONObject(responseFromServer);
                        resultsArray = resultObject.GetJSONArray("albums");
                    }
                }
                catch (Exception)
                {
                    resultsArray = null;
                }
            }
            while (triesCount < DefaultTriesCount && resultsArray == null);

            return resultsArray;
        }

        /// <summary>
        /// Returns true when some description equals "Album" exactly, unless a description read
        /// later contains "unofficial" or "dvd" in any case. The scan order decides:
        /// ["Album","DVD"] gives false, but ["DVD","Album"] gives true.
        /// </summary>
        private bool CheckIfObjectIsAlbum(JSONObject jsonObject)
        {
            var formatsArray = jsonObject.GetJSONArray("formats");
            bool result = false;
            for (int j = 0; j < formatsArray.Length; j++)
            {
                var format = formatsArray.GetJSONObject(j);
                var descriptions = format.GetJSONArray("descriptions");
                if (descriptions.Length == 0)
                {
                    // A format whose descriptions are empty stops the scan of the remaining
                    // formats, and the result so far is kept.
                    break;
                }

                for (int jj = 0; jj < descriptions.Length; jj++)
                {
                    var descriptionString = descriptions.GetString(jj);
                    if (descriptionString == "Album")
                    {
                        result = true;
                    }

                    if (descriptionString.ToLower().Contains("unofficial"))
                    {
                        result = false;
                    }

                    if (descriptionString.ToLower().Contains("dvd"))
                    {
                        result = false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The album title comes from jsonObject and the year from jsonAlbum; tracks are added to
        /// the list the caller passes in.
        /// </summary>
        private static void ProcessTracks(string artistName, JSONObject jsonObject, JSONArray tracks, JSONObject jsonAlbum, List<Track> tracksResult)
        {
            string albumName = jsonObject.GetString("title");
            for (int trackIndex = 0; trackIndex < tracks.Length; trackIndex++)
            {
                var trackJsonObj = tracks.GetJSONObject(trackIndex);
                var resultIsTrack = !String.IsNullOrEmpty(trackJsonObj.GetString("position"));
                // Entries with an empty position are not treated as tracks.
                if (!resultIsTrack)
                {
                    continue;
                }

                Track track = new Track();
                track.ArtistName = artistName;
                string trackName = trackJsonObj.GetString("title");

                // Titles containing anchor markup are skipped entirely.
                if (trackName.Contains("<a "))
                {
                    continue;
                }
                
                track.TrackName = trackName;

                try
                {
                    // Expects "m:ss", so "4:05" becomes 4 min 5 s; other formats, such as ones
                    // with hours, throw, and Duration keeps its default.
                    track.Duration = TimeSpan.ParseExact(trackJsonObj.GetString("duration"), "m\\:ss", CultureInfo.InvariantCulture);    
                }
                catch (Exception)
                {
                }

                track.AlbumName = albumName;

                int year = jsonAlbum.GetInt("year");
                // A year of 0 is stored as null instead of as a real year.
                if (year == 0)
                {
                    track.AlbumYear = null;
                }
                else
                {
                    track.AlbumYear = year;
                }

                tracksResult.Add(track);
            }
        }

        #endregion
    }
}
