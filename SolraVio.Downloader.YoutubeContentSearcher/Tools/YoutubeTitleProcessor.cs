/*
 * Normalizes a title for fuzzy matching: marker words, years and runs of non-word characters or
 * underscores become spaces, except matches listed in leaveThisStrings, then the result is trimmed
 * and space runs are collapsed.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SolraVio.Downloader.YoutubeContentSearcher.Tools
{
    public static class YoutubeTitleProcessor
    {
        private static readonly Regex TitleReplaceToSpaces =
            new Regex(@"(original)" + "|(lyrics)" + "|(official)" + "|(translation)" + @"|(album\s*version)" + @"|((19|20)[\d]{2})" + @"|([\W_]+)",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex TitleCollapsSpaces = new Regex(@"\s{2,}", RegexOptions.Compiled);

        public static string ProcessTitle(string title, HashSet<string> leaveThisStrings = null)
        {
            string result;
            if (leaveThisStrings == null)
            {
                result = TitleReplaceToSpaces.Replace(title, match => " ");
            }
            else
            {
                // A match survives only if its exact text is in the set; e.g. "song (official)
                // 1999" with {"1999"} becomes "song 1999".
                result = TitleReplaceToSpaces.Replace(title, match => leaveThisStrings.Contains(match.Value) ? match.Value : " ");
            }
            result = result.Trim();
            result = TitleCollapsSpaces.Replace(result, match => " ");
            return result;
        }
    }
}
