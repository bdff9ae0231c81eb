/*
 * Fetches YouTube search suggestions from Google's suggest service and turns entries shaped as
 * "artist - track" into Suggestion objects. The suggestion list is cleared and then filled one
 * item at a time on the GUI thread through GuiThreadDispatcher.
 */
using System;
using System.Threading;
using SolraVio.Downloader.Logic.Suggestions.Base;
using SolraVio.Downloader.Logic.Threading;
using static SolraVio.Miscellaneous.Tools.WebHelper;
using SharpJSON;

namespace SolraVio.Downloader.Logic.Suggestions.Youtube
{
    public class YoutubeSuggestor : FilterableSuggestor
    {
        private const string QueryUriTemplate = "http://suggestqueries.google.com/complete/search?ds=yt&client=youtube&hjson=t&cp=1&q={0} - &alt=json";

        protected override void DoWork(CancellationToken cancellationToken)
        {
            // Query and Suggestions are read once into locals, so the whole run uses the same
            // values even if the properties are reassigned meanwhile.
            var query = Query;
            var suggestions = Suggestions;
            CheckPreconditions(query);
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(suggestions.Clear);

            // Hyphens in the query become spaces so only the template's own " - " separates artist
            // from track; for example, "daft-punk" is sent as "daft%20punk - ".
            var uri = string.Format(QueryUriTemplate, Uri.EscapeDataString(query.Replace('-', ' ')));
            var jsonText = GetWebData(cancellationToken, uri);

            var json = new JSONArray(jsonText);
            // The response is a JSON array whose element 1 holds the entries; each entry is an
            // array with the suggestion text at index 0.
            var suggestionsFromServer = json.GetJSONArray(1);

            for (var i = 0; i < suggestionsFromServer.Length; i++)
            {
                // Cancellation is checked before each entry, so a cancelled run stops partway and
                // keeps the suggestions already added.
                CheckCancellation(cancellationToken);

                var suggestionFromServer = suggestionsFromServer.GetJSONArray(i);
                var suggestionText = suggestionFromServer.GetStringDefault(0);

                var suggestion = GetSuggestion(suggestionText);
                if (suggestion != null)
                {
                    GuiThreadDispatcher.Instance.InvokeGuiThreadAction(
                        () => suggestions.Add(suggestion));
                }
            }
        }

        private Suggestion GetSuggestion(string suggestionText)
        {
            // Empty pieces are dropped, and the text must split into exactly two parts. "daft punk
            // - get lucky" gives Artist "Daft Punk" and Track "Get Lucky", while text with no
            // hyphen or with two separators yields null and is skipped.
            var splittedSuggestion = suggestionText.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (splittedSuggestion.Length != 2)
                return null;

            var artist = splittedSuggestion[0].Trim();
            artist = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(artist);

            var track = splittedSuggestion[1].Trim();
            track = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(track);
            track = FilterTrackName(track);

            if (string.IsNullOrEmpty(artist) || string.IsNullOrEmpty(track))
                return null;

            return new Suggestion
                       {
                           Artist = artist,
                           Album = string.Empty,
                           Track = track,
                       };
        }
    }
}
