/*
 * Builds a one-line display text for a search suggestion from its artist, track, album and tag,
 * skipping any part that is null or empty.
 */
using System.Text;
using SolraVio.Downloader.Logic.Suggestions.Base;


namespace SolraVio.Downloader.UI.ViewModels
{
    public class SuggestionViewModel
    {
        private readonly Suggestion _suggestion;

        public SuggestionViewModel(Suggestion suggestion)
        {
            _suggestion = suggestion;

            // Example: Artist A, Track B, Album C and Tag x give "A - B (C)#x"; Track B and Album
            // C alone give "B (C)". The tag follows with no separator.
            var sb = new StringBuilder();
            
            if (!string.IsNullOrEmpty(suggestion.Artist))
            {
                sb.Append(suggestion.Artist);
            }

            if (!string.IsNullOrEmpty(suggestion.Track))
            {
                if (sb.Length != 0)
                {
                    sb.Append(" - ");
                }
                sb.Append(suggestion.Track);
            }

            if (!string.IsNullOrEmpty(suggestion.Album))
            {
                if (sb.Length != 0)
                {
                    sb.Append(' ');
                }
                sb.Append('(');
                sb.Append(suggestion.Album);
                sb.Append(')');
            }

            if (!string.IsNullOrEmpty(suggestion.Tag))
            {
                sb.Append("#");
                sb.Append(suggestion.Tag);
            }

            // Text is computed only here and never recomputed afterwards.
            Text = sb.ToString();
        }

        public string Text { get; private set; }

        public bool HasArtistOnly
        {
            get { return _suggestion.CheckIsArtist(); }
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
