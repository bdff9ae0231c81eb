/*
 * Models one search hint whose kind follows from which of its four fields are filled, and renders
 * it as display text through ToString, which Text also returns.
 */
using System.Text;

namespace SolraVio.Downloader.Logic.Suggestions.Base {
    public class Suggestion {
        public string Artist { get; set; }
        public string Album { get; set; }
        public string Track { get; set; }
        public string Tag { get; set; }

        public string Text {
            get {
                return ToString();
            }
        }

        /// <summary>
        /// An artist hint needs an artist and no album or track; the tag is not looked at, so an
        /// artist with a tag passes both this check and CheckIsTag.
        /// </summary>
        public bool CheckIsArtist() {
            return !string.IsNullOrEmpty(Artist) && string.IsNullOrEmpty(Album) && string.IsNullOrEmpty(Track);
        }

        /// <summary>
        /// An entry that has both an album and a track counts as a track, not an album; the artist
        /// may be empty here.
        /// </summary>
        public bool CheckIsAlbum() {
            return !string.IsNullOrEmpty(Album) && string.IsNullOrEmpty(Track);
        }

        public bool CheckIsTrack() {
            return !string.IsNullOrEmpty(Track);
        }

        public bool CheckIsTag() {
            return !string.IsNullOrEmpty(Tag);
        }

        /// <summary>
        /// Example: Artist 'A', Track 'T', Album 'B' and Tag 'x' give 'A — T (B)#x'. The tag is
        /// appended with no separator, so a tag alone gives '#x'.
        /// </summary>
        public override string ToString() {
            var result = new StringBuilder();
            if (!string.IsNullOrEmpty(Artist)) {
                result.Append(Artist);
            }

            if (!string.IsNullOrEmpty(Track)) {
                if (result.Length != 0) {
                    result.Append(" — ");
                }

                result.Append(Track);
            }

            if (!string.IsNullOrEmpty(Album)) {
                if (result.Length != 0) {
                    result.Append(' ');
                }

                result.Append('(');
                result.Append(Album);
                result.Append(')');
            }

            if (!string.IsNullOrEmpty(Tag)) {
                result.Append("#");
                result.Append(Tag);
            }

            return result.ToString();
        }
    }
}
