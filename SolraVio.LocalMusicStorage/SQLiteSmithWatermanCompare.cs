using SimMetrics.Net.API;
using SimMetrics.Net.Metric;
using System;
using System.Data.SQLite;

namespace SolraVio.LocalMusicStorage
{
    // This class represents a custom SQLite function.  You need to register it
    // on any SQLite connection where you want to use it.
    [SQLiteFunctionAttribute(Name="SmithWatermanCompare", FuncType=FunctionType.Scalar, Arguments=2)]
    public class SQLiteSmithWatermanCompare : SQLiteFunction
    {
        private static AbstractStringMetric _metric = new SmithWaterman();

        public override object Invoke(object[] args)
        {
            string selectString = args[0] as string;
            string orgString = args[1] as string;

            // An empty original string matches every row with full similarity.
            if (orgString.Length == 0)
                return 1.0;

            if (selectString == null)
                return 0.0;

            selectString = selectString.Trim();

            // Rows at most half the original length plus one score 0. For example, an 8-character
            // original needs a trimmed select string of at least 6 characters.
            if (selectString.Length <= orgString.Length /2 + 1)
                return 0.0;
            
            double result = _metric.GetSimilarity(selectString, orgString);
            return result;
        }
    }
}
