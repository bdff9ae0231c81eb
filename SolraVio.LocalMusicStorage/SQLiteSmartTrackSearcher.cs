/*
 * SQLite scalar function SmartTrackSearch: it joins the track, album and artist names into one
 * trimmed string and scores how well the search string matches it using Smith-Waterman similarity.
 */
using SimMetrics.Net.API;
using SimMetrics.Net.Metric;
using System;
using System.Data.SQLite;

namespace SolraVio.LocalMusicStorage
{
    // This class represents a custom SQLite function.  You need to register it
    // on any SQLite connection where you want to use it.
    [SQLiteFunctionAttribute(Name = "SmartTrackSearch", FuncType = FunctionType.Scalar, Arguments = 4)]
    public class SQLiteSmartTrackSearcher : SQLiteFunction
    {
        private static AbstractStringMetric _metric = new SmithWaterman();
        const int MinSearchStringLength = 3;

        public override object Invoke(object[] args)
        {
            string trackName = args[0] as string;
            string artistName = args[1] as string;
            string albumName = args[2] as string;
            string searchString = args[3] as string;

            // An empty search string scores 1.0, so every row matches.
            if (searchString.Length == 0)
                return 1.0;

            string str =  trackName + " " + albumName + " " + artistName;
            str = str.Trim();

            // Candidates that are too short score 0.0 without running the metric; for a
            // 10-character search, combined text of 6 characters or fewer (10/2+1) is rejected.
            if (str.Length <= searchString.Length / 2 + 1)
                return 0.0;
            
            double similarity = _metric.GetSimilarity(searchString, str);

            return similarity;
        }
    }
}
