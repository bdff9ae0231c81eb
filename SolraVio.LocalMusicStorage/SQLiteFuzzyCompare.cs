using SimMetrics.Net.API;
using SimMetrics.Net.Metric;
using System.Data.SQLite;

namespace SolraVio.LocalMusicStorage
{
    // This class represents a custom SQLite function.  You need to register it
    // on any SQLite connection where you want to use it.
    [SQLiteFunctionAttribute(Name = "FuzzyCompare", FuncType = FunctionType.Scalar, Arguments = 2)]
    public class SQLiteFuzzyCompare : SQLiteFunction
    {
        public static AbstractStringMetric Metric = new Levenstein();

        /// <summary>
        /// Any non-empty string passes this minimum, so only an empty select string scores 0.
        /// </summary>
        private const int MinStrLen = 1;

        public override object Invoke(object[] args)
        {
            string selectString = args[0] as string;
            string orgString = args[1] as string;

            // An empty pattern matches everything with full similarity.
            if (orgString.Length == 0)
                return 1.0;

            if (selectString == null || selectString.Length < MinStrLen || orgString.Length < MinStrLen)
                return 0.0;

            double result = Metric.GetSimilarity(selectString, orgString);
            return result;
        }
    }
}
