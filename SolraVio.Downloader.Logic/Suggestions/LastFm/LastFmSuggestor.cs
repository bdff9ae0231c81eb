/*
 * Fetches autocomplete results from the Last.fm search endpoint for the current query and turns
 * each returned document into a hint. The JSON answer is read as response.docs. Each document is
 * mapped by GetSuggestion, and each non-null hint is added to the collection on the GUI thread.
 */
using System;
using System.Threading;
using SolraVio.Downloader.Logic.Suggestions.Base;
using SolraVio.Downloader.Logic.Threading;
using SolraVio.Miscellaneous.Tools;
using SharpJSON;

namespace SolraVio.Downloader.Logic.Suggestions.LastFm {
    public class LastFmSuggestor : FilterableSuggestor {
        private const string QueryUriTemplate = "http://www.last.fm/search/autocomplete?q={0}&force=1";

        protected override void DoWork(CancellationToken cancellationToken) {
            var query = Query;
            var suggestions = Suggestions;

            if (string.IsNullOrEmpty(query)) {
                throw new InvalidOperationException("Query should be non-empty string");
            }

            if (Suggestions == null) {
                throw new InvalidOperationException("Suggestions should be valid allocated collection");
            }

            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(suggestions.Clear);

            // Hyphens become spaces before escaping, so 'a-ha' is sent as q=a%20ha.
            var uri = string.Format(QueryUriTemplate, Uri.EscapeDataString(query.Replace('-', ' ')));

            var context = new WebHelper.WebContext {
                    Cancellation = cancellationToken,
                    UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.43 Safari/537.31"
            };

            string content = WebHelper.GetAllWebContentAsText(uri, context);

            var jsonAnswer = new JSONObject(content);
            var response = jsonAnswer.GetJSONObject("response");
            var docs = response.GetJSONArray("docs");

            for (int index = 0; index < docs.Length; index++) {
                // Checked once per document, so a cancel or restart stops the loop between
                // additions.
                cancellationToken.ThrowIfCancellationRequested();

                var suggestion = GetSuggestion(docs.GetJSONObject(index));
                if (suggestion != null) {
                    // Each hint is handed to the GUI thread in its own call rather than in one
                    // batch.
                    GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() => suggestions.Add(suggestion));
                }
            }
        }

        private Suggestion GetSuggestion(JSONObject suggestionJson) {
            string artist = suggestionJson.GetStringDefault("artist", string.Empty);
            string album = suggestionJson.GetStringDefault("album", string.Empty);
            string track = suggestionJson.GetStringDefault("track", string.Empty);
            string tag = suggestionJson.GetStringDefault("tag", string.Empty);

            // Only the track is filtered. A document whose fields are all empty after that, such
            // as one holding only the track '[Live]', yields null and is skipped.
            track = FilterTrackName(track);

            if (artist.Length == 0 && album.Length == 0 && track.Length == 0 && tag.Length == 0) {
                return null;
            }

            var suggestion = new Suggestion {
                    Artist = artist,
                    Album = album,
                    Track = track,
                    Tag = tag
            };

            return suggestion;
        }
    }
}
