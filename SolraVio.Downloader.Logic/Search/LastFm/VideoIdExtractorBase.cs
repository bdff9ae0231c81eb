/*
 * Turns a Last.fm track JSON object into an artist name and a cleaned track name, then hands them
 * to the subclass's name-based lookup, with the version marker stripped from the title.
 */
using System;
using System.Text.RegularExpressions;
using SharpJSON;

namespace SolraVio.Downloader.Logic.Search.LastFm
{
    public abstract class VideoIdExtractorBase : IVideoIdExtractor
    {
        /// <summary>
        /// The greedy pattern removes everything from the first "(" to the last ")" when explicit,
        /// album or clean appears inside, so "Song (Explicit Version)" becomes "Song " before
        /// trimming.
        /// </summary>
        private readonly Regex _versionRegex =
            new Regex(@"\(.*(explicit|album|clean).*\)", RegexOptions.IgnoreCase);

        public abstract string ExtractVideoId(string artistName, string trackName);

        public string ExtractVideoId(JSONObject lastFmJsonTrack)
        {
            var trackName = lastFmJsonTrack.GetString("name");
            var artistName = String.Empty;
            // A missing track name leaves the empty string, which is still passed on as the track
            // name.
            if(trackName != null)
            {
                artistName = PrepareTrackName(trackName);
            }

            // The artist may be an object with its own name field or a plain string, and both
            // shapes are accepted.
            var artist = lastFmJsonTrack.GetJSONObjectDefault("artist");
            string artistFullName;
            if(artist != null)
            {
                artistFullName = artist.GetString("name");
            }
            else
            {
                artistFullName = lastFmJsonTrack.GetString("artist");
            }

            return ExtractVideoId(artistFullName, artistName);
        }

        private string PrepareTrackName(string trackName)
        {
            try
            {
                trackName = _versionRegex.Replace(trackName, String.Empty);
                trackName = trackName.Trim();
            }
            catch (Exception)
            {
            }
            return trackName;
        }
    }
}
