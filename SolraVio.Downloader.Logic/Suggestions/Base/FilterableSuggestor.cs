/*
 * Strips edition markers from track titles for subclasses, using one compiled, case-insensitive
 * pattern shared by every instance; null and empty titles are returned as they are.
 */
using System.Text.RegularExpressions;

namespace SolraVio.Downloader.Logic.Suggestions.Base {
    public abstract class FilterableSuggestor : BaseSuggestor {
        protected static readonly Regex TrackFilter = new Regex(@"\[.*\]|\(.*bonus.*\)|\(.*mix.*\)|\(.*explicit.*\)|\(.*album.*\)|\(.*clean.*\)|\(.*niverse.*\)|\(.*remaster.*\)",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        protected static string FilterTrackName(string trackName) {
            if (string.IsNullOrEmpty(trackName)) {
                return trackName;
            }

            // The greedy patterns match from the first opening bracket to the last closing one, so
            // 'Song [Live] (Bonus Track)' becomes 'Song  ', and the trim below leaves 'Song'.
            trackName = TrackFilter.Replace(trackName, string.Empty);
            trackName = trackName.Trim();

            return trackName;
        }
    }
}
