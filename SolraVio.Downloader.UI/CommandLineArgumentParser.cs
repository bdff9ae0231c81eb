using System;
using System.Collections.Generic;
using System.Globalization;
using SolraVio.Downloader.InfoSearch.Models;
using SolraVio.Downloader.YoutubeContentSearcher.InfoSearcher;

namespace SolraVio.Downloader.UI
{
    /// <summary>
    /// Reads a shared track from the program's arguments. A shared track is an argument holding
    /// the query of a share link with the fields SharingClient sends: artist_name, track_name
    /// (required), album_name, album_year, duration (seconds), video_id and cover_url, each
    /// URL-escaped. Any text before a '?' is skipped, so a whole link may be passed.
    /// </summary>
    internal class CommandLineArgumentParser
    {
        #region Public methods

        /// <summary>
        /// Returns the track of the first argument that holds a shared track, or null when none
        /// does. A track with a video id is a YoutubeUrlTrack, so its video is downloaded without
        /// a search.
        /// </summary>
        public Track CheckAndProcessArguments(string[] args)
        {
            if (args == null)
            {
                return null;
            }

            foreach (var arg in args)
            {
                var fields = ParseQuery(arg);
                if (GetField(fields, "track_name") != null)
                {
                    return CreateTrack(fields);
                }
            }

            return null;
        }

        #endregion

        #region Private methods

        private static Dictionary<string, string> ParseQuery(string arg)
        {
            var fields = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(arg))
            {
                return fields;
            }

            var query = arg.Substring(arg.IndexOf('?') + 1);
            foreach (var pair in query.Split('&'))
            {
                var separator = pair.IndexOf('=');
                if (separator > 0)
                {
                    fields[pair.Substring(0, separator)] = Uri.UnescapeDataString(pair.Substring(separator + 1));
                }
            }

            return fields;
        }

        private static Track CreateTrack(Dictionary<string, string> fields)
        {
            string videoId = GetField(fields, "video_id");
            Track track = string.IsNullOrEmpty(videoId) ? new Track() : new YoutubeUrlTrack { VideoId = videoId };

            track.ArtistName = GetField(fields, "artist_name");
            track.TrackName = GetField(fields, "track_name");
            track.AlbumName = GetField(fields, "album_name");
            track.CoverUrl = GetField(fields, "cover_url");

            // The share link sends year "0" when the album year is unknown.
            int year;
            if (int.TryParse(GetField(fields, "album_year"), NumberStyles.Integer, CultureInfo.InvariantCulture, out year) && year > 0)
            {
                track.AlbumYear = year;
            }

            // The seconds were written in the sender's culture, with '.' or ',' before the
            // fraction.
            double seconds;
            var duration = GetField(fields, "duration");
            if (duration != null && double.TryParse(duration.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                track.Duration = TimeSpan.FromSeconds(seconds);
            }

            return track;
        }

        private static string GetField(Dictionary<string, string> fields, string name)
        {
            string value;
            return fields.TryGetValue(name, out value) && value.Length > 0 ? value : null;
        }

        #endregion
    }
}
